/*
 * Password strength levels, ordered from too short to strong.
 */
namespace Beet.util
{
    public enum PasswordStrength
    {
        TooShort,
        Weak,
        Fair,
        Good,
        Strong
    }
}
