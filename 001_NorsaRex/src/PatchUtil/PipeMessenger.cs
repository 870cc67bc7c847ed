using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace PatchUtil {
  public class PipeMessageEventArgs : EventArgs {
    private readonly string m_message;
    public PipeMessageEventArgs(string a_message) {
      m_message = a_message;
    }
    public string Message { 
      get { return m_message; }
    }
  }

  /// <summary>
  /// Receives one message per inbound connection; Send opens a new outbound connection per message.
  /// </summary>
  public class PipeMessenger {
    public delegate void DelegateMessage(object sender, PipeMessageEventArgs e);

    public event DelegateMessage PipeMessage;
    String m_inboundPipeName;
    String m_outboundPipeName;
    PipeSecurity m_ps;

    public PipeMessenger(String inboundPipeName, String outboundPipeName, DelegateMessage messageDelegate) {
      m_ps = new PipeSecurity();
      SecurityIdentifier sid;
      try {
        sid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, WindowsIdentity.GetCurrent().User.AccountDomainSid);
      } catch (Exception) {
        // Work around to handle cases where User is an Azure Active Directory user
        sid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid,null);
      }

      SecurityIdentifier systemSid;
      // Service runs as system user, so we need to have permission to connect to user space.
      try {
        systemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, WindowsIdentity.GetCurrent().User.AccountDomainSid);
      }
      catch (Exception) {
        // Work around to handle cases where User is an Azure Active Directory user
        systemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
      }

      if (sid == null || systemSid == null) {
        throw new Exception("Unable to get the correct security identifiers required to establish named pipe!");
      }

      // Users may only read and write; LocalSystem gets full control.
      m_ps.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.ReadWrite, AccessControlType.Allow));
      m_ps.AddAccessRule(new PipeAccessRule(systemSid, PipeAccessRights.FullControl, AccessControlType.Allow));

      m_inboundPipeName = inboundPipeName;
      m_outboundPipeName = outboundPipeName;
      // The handler must be added before listening, or an early connection hits the
      // missing-callback exception.
      PipeMessage += new DelegateMessage(messageDelegate);
      Listen(m_inboundPipeName);
    }

    public void Listen(String PipeName) {
      try {
        m_inboundPipeName = PipeName;
        // Only one server instance is allowed, so each new listener is created after the previous
        // stream is closed.
        NamedPipeServerStream pipeServer =
            new NamedPipeServerStream(PipeName,
            PipeDirection.In, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous, 1024, 1024, m_ps);
        // Wait for a connection
        pipeServer.BeginWaitForConnection(WaitForConnectionCallback, pipeServer);
      } catch (Exception ex) {
        throw new Exception("Pipe messenger could not listen on " + PipeName, ex);
      }
    }

    public void WaitForConnectionCallback(IAsyncResult iar) {
      if (PipeMessage == null) {
        throw new Exception("No callback registered!");
      }

      NamedPipeServerStream pipeServer = (NamedPipeServerStream)iar.AsyncState;
      try {
        // Call EndWaitForConnection to complete the connection operation
        pipeServer.EndWaitForConnection(iar);
        // The sender closes the pipe after its message, so reading to the end gets all of it.
        MemoryStream messageBytes = new MemoryStream();
        // This is only the chunk size; the loop reads until the sender closes, so longer messages
        // arrive whole.
        byte[] readBuffer = new byte[1023];
        int read;
        while ((read = pipeServer.Read(readBuffer, 0, readBuffer.Length)) > 0) {
          messageBytes.Write(readBuffer, 0, read);
        }
        // Find the start of any null padding and trim it off. 
        //  Note: Might be easier to use .Substring(0, Array.IndexOf(bytes, (byte)0)) on the bytes to get the string without the extra 0s
        //  but that removes UTF-8 Encoding.
        string result = Encoding.UTF8.GetString(messageBytes.ToArray());
        // Text from the first NUL on is dropped, so "abc" followed by two NULs gives "abc"; with
        // no NUL the whole text is kept.
        int end = result.IndexOf('\0');
        if (end < 0) {
          end = result.Length;
        }
        PipeMessageEventArgs pme = new PipeMessageEventArgs(result.Substring(0, end));
        // A throwing handler is swallowed below and listening still resumes.
        PipeMessage(this, pme);
      } catch (Exception) {
      } finally {
        pipeServer.Close();
      }

      try {
        // Re-listen, also after a failed read or handler. 
        pipeServer = new NamedPipeServerStream(m_inboundPipeName,
            PipeDirection.In, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous, 1024, 1024, m_ps);
        // Wait for a connection
        pipeServer.BeginWaitForConnection(WaitForConnectionCallback, pipeServer);
      } catch (Exception) {
      }
    }

    /// <summary>
    /// TimeOut is in milliseconds for Connect; by default failures, including no listener, are
    /// silently ignored.
    /// </summary>
    public void Send(String SendStr, int TimeOut = 1000, bool a_bSwallowException = true) {
      try {
        NamedPipeClientStream stream=new NamedPipeClientStream(".",m_outboundPipeName,PipeDirection.Out,PipeOptions.Asynchronous);
        stream.Connect(TimeOut);

        byte[] writeBuffer = System.Text.Encoding.UTF8.GetBytes(SendStr);
        // AsyncSend finishes the write and closes the stream, which may happen before
        // WaitForPipeDrain runs.
        stream.BeginWrite(writeBuffer, 0, writeBuffer.Length, AsyncSend, stream);
        try {
          stream.WaitForPipeDrain();
        } catch (ObjectDisposedException) {
          // AsyncSend has already drained and closed the pipe.
        }
      } catch (Exception ex) {
        if (a_bSwallowException == false) {
          throw new Exception("Pipe messenger caught an exception in Send()", ex);
        }
      }
    }

    void AsyncSend(IAsyncResult iar) {
      try {
        NamedPipeClientStream pipeStream = (NamedPipeClientStream) iar.AsyncState;
        // Close the pipe
        pipeStream.EndWrite(iar);
        pipeStream.Flush();
        // Closing marks the end of the message for the receiver, which reads until zero bytes come
        // back.
        pipeStream.WaitForPipeDrain();
        pipeStream.Close();
        if (pipeStream != null) {
          pipeStream.Dispose();
        }
      } catch (Exception) {
      }
    }

    public void SendAndWaitForResponse(String SendStr) {
    }
  }
}
