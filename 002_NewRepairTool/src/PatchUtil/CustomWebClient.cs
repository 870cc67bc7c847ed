/*
 * Extends WebClient so that each request it builds gets a configurable timeout in milliseconds,
 * which defaults to one minute.
 */
using System;
using System.Net;

namespace PatchUtil
{
    public class CustomWebClient : WebClient
    {
        private int m_timeout;
        public int Timeout
        {
            get
            {
                return m_timeout;
            }
            set
            {
                m_timeout = value;
            }
        }

        public CustomWebClient()
        {
            // 60000 ms is one minute.
            m_timeout = 60000;
        }

        public CustomWebClient( int timeout )
        {
            //custom timeout for the web dl
            m_timeout = timeout;
        }

        /// <summary>
        /// The timeout is read as each request is built, so a change to Timeout affects only later
        /// downloads.
        /// </summary>
        protected override WebRequest GetWebRequest( Uri address )
        {
            var result = base.GetWebRequest( address );
            result.Timeout = m_timeout;
            return result;
        }
    }
}
