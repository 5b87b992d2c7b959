/*
 * The kiosk's device kinds; each terminal driver reports one of them.
 */
namespace Galdelin.Kiosk.Data.Enums;

public enum DeviceType
{
    POSTerminal,
    Pax,
    POS_VERIFONE
}
