/*
 * Parity options for serial settings, with Non as the default.
 */
namespace Modbus
{
    public enum Parityenum
    {
        Non,
        Even,
        Odd
    }
}
