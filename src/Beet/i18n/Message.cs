/*
 * Stores a translation key with arguments and formats them through the shared Translator on
 * ToString.
 */
namespace Beet.i18n {
	internal class Message {

		private readonly string key;
		private readonly object[] param;

		public Message (string key, params object[] param) {
			this.key = key;
			this.param = param;
		}

		public override string ToString () {
			return Format(key, param);
		}

		public static string Format (string key, params object[] param) {
			Translator t = Translator.Instance;
            int count = param.Length;
            // A first argument printing as "0" or "1" switches to key.0 or key.1 when the
            // translator has that entry.
            if (count > 0) {
                string firstParam = param[0].ToString();
                if ("0" == firstParam) {
                    string alt = key + ".0";
                    if (t.Lookup(alt) != null) key = alt;
                }
                else if ("1" == firstParam) {
                    string alt = key + ".1";
                    if (t.Lookup(alt) != null) key = alt;
                }
            }
			string message = t.Lookup(key);
			// Replaces each {i} placeholder with the text of argument i.
			for (int i = 0; i < count; i++) {
				message = message.Replace("{" + i + "}", param[i].ToString());
			}
			return message;
		}
	}

}
