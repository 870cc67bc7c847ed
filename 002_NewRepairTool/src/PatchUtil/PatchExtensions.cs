using System;

namespace PatchUtil
{
    public static class PatchExtensions
    {
        // This has gotten unpredictable in reporting the proper top-error message
        // implementing an extension method provides a covenient means of digging the
        // exceptions out and dealing with them properly, optionally
        public static string Explode( this Exception a_ex )
        {
            if ( a_ex == null )
            {
                return "No exception provided.  Weird....";
            }

            string exceptionMsg = "";
            Exception innerException = a_ex;
            int offset = 0;
            while ( innerException != null )
            {
                for ( int i = 0; i < offset; ++i )
                {
                    exceptionMsg += " ";
                }
                if ( offset > 0 )
                {
                    exceptionMsg += "->";
                }
                exceptionMsg += innerException.Message + Environment.NewLine;
                innerException = innerException.InnerException;
                ++offset;
            }
            return exceptionMsg;
        }
    }
}
