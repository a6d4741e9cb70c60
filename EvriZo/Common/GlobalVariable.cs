/*
 * Holds process-wide static state: a dictionary from string keys to string lists, plus one
 * separate list.
 */
using System.Collections.Generic;

namespace EvriZo.Common
{
    class GlobalVariable
    {
        public GlobalVariable()
        {

        }

        public static Dictionary<string, List<string>> dictionaryLanguage = new Dictionary<string, List<string>>();

        public static List<string> listCurrentLanguage = new List<string>();
    }
}
