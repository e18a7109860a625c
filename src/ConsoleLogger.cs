/*
 * Writes leveled messages to the console with simple placeholder substitution. Debug output
 * appears only when DebugLevel is above 3 and error output whenever it is above 0, so the default
 * level of 0 prints nothing. The format methods do not use string.Format; they replace the literal
 * tokens {0} and {1} with each argument's text, or with null.
 */
using System;

namespace seltetra
{
    public class ConsoleLogger
    {

        #region Private variables

        /// <summary>
        /// Verbosity threshold: 0 silences every method, 1 to 3 enable errors only, and 4 and above
        /// add debug lines.
        /// </summary>
        private int debugLevel;
        private string paramReplaceStart = "{";
        private string paramReplaceEnd = "}";
        #endregion
        #region Public Methods

        public int DebugLevel
        {
            get { return debugLevel; }
            set { debugLevel = value; }
        }

        /// <summary>
        /// Substitutes o1 before o2, so if o1's text itself contains {1}, that token is then
        /// replaced by o2. Example at level 4: ("a {0} b {1}", 5, null) prints "a 5 b null".
        /// </summary>
        public void DebugFormat(string s, object o1, object o2)
        {

            if (debugLevel > 3)
            {
                string parsedString = paramReplaceStart + "0" + paramReplaceEnd;
                if (o1 != null)
                {
                    s = s.Replace(parsedString, o1.ToString());
                }
                else
                {
                    s = s.Replace(parsedString, "null");
                }

                parsedString = paramReplaceStart + "1" + paramReplaceEnd;
                if (o2 != null)
                {
                    s = s.Replace(parsedString, o2.ToString());
                }
                else
                {
                    s = s.Replace(parsedString, "null");
                }

                Console.WriteLine(s);
            }
           
        }
        public void DebugFormat(string s, object o)
        { 
            if (debugLevel > 3)
            {
                string parsedString = paramReplaceStart + "0" + paramReplaceEnd;
                if (o != null)
                {
                    s = s.Replace(parsedString, o.ToString());
                }
                else
                {
                    s = s.Replace(parsedString, "null");
                }
                Console.WriteLine(s);
            }
            
        }

        public void DebugFormat(string s)
        {
            if (debugLevel > 3)
            {
                Console.WriteLine(s);
            }
        }
        public void ErrorFormat(string s, object o)
        {

            string parsedString = paramReplaceStart + "0" + paramReplaceEnd;
            // At levels 1 to 3 an exception contributes only its Message. At other levels, and for
            // non-exception arguments, ToString is used, which for an exception also carries the
            // type and stack trace.
            if (o is Exception && (debugLevel <= 3 && debugLevel > 0 ) )
            {
                if (o != null)
                {
                    s = s.Replace(parsedString, ((Exception)o).Message);
                }
                else
                {
                    s = s.Replace(parsedString, "null");
                }
            }
            else
            {
                if (o != null)
                {
                    s = s.Replace(parsedString, o.ToString());
                }
                else
                {
                    s = s.Replace(parsedString, "null");
                }
            }
            if (debugLevel > 0)
            {
                Console.WriteLine(s);
            }
        }

        public void ErrorFormat(string s)
        {   
            if (debugLevel > 0)
            {
                Console.WriteLine(s);
            }
        }
        #endregion
    }
}
