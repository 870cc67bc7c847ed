/*
 * Subclasses WebClient so that each request it builds uses a configurable timeout in milliseconds,
 * which is 60000 unless set otherwise.
 */
using System;
using System.Net;

namespace PatchUtil {
  public class CustomWebClient : WebClient {
    private int m_timeout;

    public int Timeout {
      get { return m_timeout; }
      set { m_timeout = value; }
    }

    public CustomWebClient() {
      m_timeout = 60000; // 60 second timeout, the default value is 100s.
    }
    public CustomWebClient(int timeout) {
      m_timeout = timeout;
    }

    protected override WebRequest GetWebRequest(Uri address) {
      WebRequest req = base.GetWebRequest(address);
      // This is read for each request, so changing Timeout affects later downloads.
      req.Timeout = m_timeout;
      return req;
    }
  }
} // end namespace
