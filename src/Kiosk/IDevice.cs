/*
 * What every kiosk device offers, whatever it does.
 */
using System;
using Galdelin.Kiosk.Data.Enums;

namespace Interfaces.Device;

public interface IDevice : IDisposable
{
    bool IsInitialized { get; }

    bool? ІsFound { get; set; }

    DeviceType DeviceType { get; }

    string GetModel();

    string GetSerial();

    bool Ping();

    void Close();
}
