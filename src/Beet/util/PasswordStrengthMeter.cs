/*
 * Rates the password held from the last SetPassword call. GetPasswordScore returns 0 for fewer
 * than 8 characters. Otherwise it strips neighbouring characters, starts at 25, adds 5 per
 * remaining character beyond 8 and 25 for each of mixed case, letters with a digit and a listed
 * symbol, then caps at 100. GetStrength buckets the score in steps of 25, and GetStrengthColor and
 * GetStrengthText turn that bucket into a brush and a translated label.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Media;

namespace Beet.util
{
    class PasswordStrengthMeter
    {
        /// <summary>
        /// Starts empty, so the score is 0 until SetPassword is called.
        /// </summary>
        private string previousPassword = "";

        /// <summary>
        /// One shared brush per strength level, parsed once from hex color strings.
        /// </summary>
        private static SolidColorBrush ColorTooShort
         = (SolidColorBrush) new BrushConverter().ConvertFromString("#6c6c6c");
        private static SolidColorBrush ColorWeak
        = (SolidColorBrush) new BrushConverter().ConvertFromString("#aa0033");
        private static SolidColorBrush ColorFair
        = (SolidColorBrush) new BrushConverter().ConvertFromString("#ffcc33");
        private static SolidColorBrush ColorGood
        = (SolidColorBrush) new BrushConverter().ConvertFromString("#6699cc");
        private static SolidColorBrush ColorStrong
        = (SolidColorBrush) new BrushConverter().ConvertFromString("#008000");

        public void SetPassword(string pwd)
        {
            if (this.previousPassword != pwd)
            {
                this.previousPassword = pwd;
            }
        }

        public PasswordStrength GetStrength()
        {
            int passwordScore = GetPasswordScore();

            // Only a score of 0, from a password shorter than 8, is TooShort; any longer password
            // scores at least 25, so it is Weak or better, and Strong needs exactly 100.
            if (passwordScore < 25)
            {
                return PasswordStrength.TooShort;
            }
            else if (passwordScore < 50)
            {
                return PasswordStrength.Weak;
            }
            else if ((passwordScore >= 50) && (passwordScore < 75))
            {
                return PasswordStrength.Fair;
            }
            else if ((passwordScore >= 75) && (passwordScore < 100))
            {
                return PasswordStrength.Good;
            }
            else
            {
                return PasswordStrength.Strong;
            }
        }

        public SolidColorBrush GetStrengthColor()
        {
            PasswordStrength strength = GetStrength();
            switch (strength)
            {
                case PasswordStrength.Weak: return ColorWeak;
                case PasswordStrength.Fair: return ColorFair;
                case PasswordStrength.Good: return ColorGood;
                case PasswordStrength.Strong: return ColorStrong;
                // TooShort and any other value use the too-short brush.
                default: return ColorTooShort;
            }
        }

        public string GetStrengthText()
        {
            i18n.Translator translator = i18n.Translator.Instance;
            // The key ends in the enum name, e.g. SettingsDialog.Password.Fair.
            return translator.Find("SettingsDialog.Password." + GetStrength().ToString());
        }
                 
        public int GetPasswordScore()
        {
            if (this.previousPassword.Length < 8)
            {
                return 0;
            }


            int score = 25;
            // Later checks use the reduced text. Example: "Tiger#1xyz" reduces to "Tiger#1x",
            // because y and z each sit one code away from the character before.
            string reducedPassword = RemoveConsecutiveCharacters(this.previousPassword);

            var lowerCase = reducedPassword.ToLower();
            var upperCase = reducedPassword.ToUpper();

            // password length
            int characterCount = Math.Max(0, reducedPassword.Length - 8);
            score = score + (characterCount * 5);


            // Differs from both its upper and lower forms only when it holds at least one
            // lowercase and one uppercase letter; the example rises to 50.
            if ((upperCase != reducedPassword) && (lowerCase != reducedPassword))
            {
                score = score + 25;
            }


            char[] numbers = { '1', '2', '3', '4', '5', '6', '7', '8', '9', '0' };
            // Different upper and lower forms mean at least one cased letter; with a digit as well
            // this adds 25, bringing the example to 75.
            if ((upperCase != lowerCase) && reducedPassword.IndexOfAny(numbers) >= 0)
            {
                score = score + 25;
            }

            char[] symbols = { ':', '+', '=', '<', '>', '.', '[', '\u0021', '@', '#', '$', '%', '^', '&',
                    '*', '?', '_', '~', '-', '(', ')', ',', ']', '\u0027' };
            // The example's '#' adds the last 25, reaching 100, which rates Strong.
            if (reducedPassword.IndexOfAny(symbols) >= 0)
            {
                score = score + 25;
            }

            // A long reduced password can pass 100, e.g. 20 characters with all three bonuses give
            // 25+60+75 = 160, capped to 100.
            if (score > 100)
            {
                score = 100;
            }
            else if (score < 0)
            {
                score = 0;
            }
            return score;
        }

        /// <summary>
        /// Keeps a character only if its ASCII code differs by more than 1 from the previous input
        /// character, dropped ones included. So "abcd" and "aaaa" both become one character.
        /// Encoding.ASCII turns non-ASCII characters into '?' before comparing; a character outside the
        /// basic plane may become a single '?' for its two chars.
        /// </summary>
        public string RemoveConsecutiveCharacters(string input)
        {
            string output = "";
            // Starting at 0 means the first character is kept unless its code is 0 or 1.
            byte previousByteChar = 0;
            var enc = System.Text.Encoding.ASCII;
            var asciiBytes = enc.GetBytes(input);


            for (int i = 0; i < asciiBytes.Length; i++)
            {
                // The bytes are promoted to int, so previousByteChar - 1 can be -1 without
                // wrapping.
                if (asciiBytes[i] > (previousByteChar + 1) || asciiBytes[i] < (previousByteChar - 1))
                {
                    // The kept byte is decoded back through ASCII, so a '?' substituted during
                    // encoding stays '?' in the output.
                    char[] chars = enc.GetChars(new byte[] { asciiBytes[i] });
                    output = output + chars[0];
                }
                previousByteChar = asciiBytes[i];
            }
            return output;
        }
    }
}
