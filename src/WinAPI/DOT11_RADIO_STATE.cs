/*
 * Radio power states, numbered 0 unknown, 1 on, 2 off.
 */
namespace WinAPI
{
    public enum DOT11_RADIO_STATE
    {
        dot11_radio_state_unknown = 0,
        dot11_radio_state_on = 1,
        dot11_radio_state_off = 2
    }
}
