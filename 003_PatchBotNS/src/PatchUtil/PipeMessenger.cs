using System;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace PatchUtil
{
  /// <summary>
  /// One-way messages between processes: one inbound named pipe server for receiving and a separate
  /// outbound pipe name for sending. Each connection carries a single message.
  /// </summary>
  public class PipeMessenger
  {
    public delegate void DelegateMessage(object sender, PipeMessageEventArgs e);
    public event DelegateMessage PipeMessage;

    public PipeMessenger(string inboundPipeName, string outboundPipeName, DelegateMessage messageDelegate)
    {
      m_ps = new PipeSecurity();

      SecurityIdentifier jaltevoUserSid = null;
      try
      {
        // Grants read/write to the built-in Users group and full control to LocalSystem; the
        // domain SID argument is ignored for these well-known SIDs, and the catch retries without
        // it.
        jaltevoUserSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid
          , WindowsIdentity.GetCurrent().User.AccountDomainSid);
      }
      catch (Exception)
      {
        jaltevoUserSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid
          , null);
      }

      SecurityIdentifier systemSid = null;
      try
      {
        systemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid
          , WindowsIdentity.GetCurrent().User.AccountDomainSid);
      }
      catch (Exception)
      {
        systemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid
          , null);
      }

      if (jaltevoUserSid == null || systemSid == null)
      {
        throw new Exception("Unable to get the correct security identifiers required to establish named pipe!");
      }

      PipeAccessRule usersRule = new PipeAccessRule(jaltevoUserSid, PipeAccessRights.ReadWrite, AccessControlType.Allow);
      PipeAccessRule systemRule = new PipeAccessRule(systemSid, PipeAccessRights.FullControl, AccessControlType.Allow);
      m_ps.AddAccessRule(usersRule);
      m_ps.AddAccessRule(systemRule);

      m_inboundPipeName = inboundPipeName;
      m_outboundPipeName = outboundPipeName;

      PipeMessage += new DelegateMessage(messageDelegate);
      // Listen starts receiving at once, so the delegate must be attached before this call.
      Listen(m_inboundPipeName);
    }

    public void Listen(string PipeName)
    {
      try
      {
        m_inboundPipeName = PipeName;

        // maxNumberOfServerInstances is 1, so a second PipeMessenger with the same inbound name
        // fails here, and the caller is told.
        NamedPipeServerStream pipeServer = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, /*in*/ 1024, /*out*/ 1024, m_ps);
        pipeServer.BeginWaitForConnection(new AsyncCallback(WaitForConnectionCallback), pipeServer);
      }
      catch (Exception ex)
      {
        throw new Exception("Pipe messenger could not listen on " + PipeName, ex);
      }
    }

    /// <summary>
    /// Callback function when a request is wait for connecting a pipe.
    /// </summary>
    /// <param name="iar">State object to contains data to process request.</param> 
    public void WaitForConnectionCallback(IAsyncResult iar)
    {
      // This runs on a pool thread, so an exception thrown here is not caught by the caller.
      if (PipeMessage == null)
        throw new Exception("No callback registered!");

      NamedPipeServerStream pipeStream = (NamedPipeServerStream) iar.AsyncState;
      try
      {
        // Get the pipe
        pipeStream.EndWaitForConnection(iar);

        // Read in the contents of the Pipe Stream
        byte[] buffer = new byte[1023];

        // One Read of up to 1023 bytes; longer or split messages are truncated. A message that
        // fills the buffer has no zero byte and ends at the buffer's end.
        pipeStream.Read(buffer, 0, 1023);
        var val = System.Text.Encoding.UTF8.GetString(buffer, 0, buffer.Length);
        int end = val.IndexOf('\0');
        if (end < 0)
          end = val.Length;

        // at least as this thing is implemented, it's one pipe message per connection - dispose of it
        PipeMessageEventArgs message = new PipeMessageEventArgs(val.Substring(0, end));
        // Handlers run on the pipe's pool thread, not the UI thread; if one throws, the catch
        // swallows it and the next message is still listened for below.
        PipeMessage(this, message); // event associated with the class!
      }
      catch (Exception)
      {
      }
      finally
      {
        pipeStream.Close();
      }

      try
      {
        // listen for the next message!
        pipeStream = new NamedPipeServerStream(m_inboundPipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, /*in*/ 1024, /*out*/ 1024, m_ps);
        pipeStream.BeginWaitForConnection(new AsyncCallback(WaitForConnectionCallback), pipeStream);
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Sends one UTF-8 message to m_outboundPipeName, waiting up to TimeOut ms (default 1000) to
    /// connect. Errors are swallowed unless a_bSwallowException is false. Messages over 1023 bytes
    /// are truncated by the receiver.
    /// </summary>
    public void Send(string SendStr, int TimeOut = 1000, bool a_bSwallowException = true)
    {
      try
      {
        //create a named pipe client stream
        NamedPipeClientStream cstream = new NamedPipeClientStream(".", m_outboundPipeName, PipeDirection.Out, PipeOptions.Asynchronous);

        // try to connect
        cstream.Connect(TimeOut);

        // convert the string to be sent into a byte array
        Byte[] WriteBuffer = Encoding.UTF8.GetBytes(SendStr);

        // send the async packet
        cstream.BeginWrite(WriteBuffer, 0, WriteBuffer.Length, new AsyncCallback(AsyncSend), cstream);

        // Packet has been sent! AsyncSend may have drained and closed the pipe already.
        try
        {
          cstream.WaitForPipeDrain();
        }
        catch (ObjectDisposedException)
        {
        }
      }
      catch (Exception ex)
      {
        if (!a_bSwallowException)
        {
          throw new Exception("Pipe messenger caught an exception in Send()", ex);
        }
      }
    }

    /// <summary>
    /// Callback function when sending data is done.
    /// </summary>
    /// <param name="iar">AsyncState object includes informations about the target
    /// pipe and message that want to send.</param>
    private void AsyncSend(IAsyncResult iar)
    {
      try
      {
        // Retrive the pipe from the state object.
        NamedPipeClientStream pipeStream = (NamedPipeClientStream) iar.AsyncState;

        // End the write.
        pipeStream.EndWrite(iar);

        // Flush the pipe to allow the client to read the pipe's contents.
        pipeStream.Flush();

        // Waits until the reader has taken the bytes before closing, so the message is not lost.
        pipeStream.WaitForPipeDrain();

        pipeStream.Close();

        if (pipeStream != null)
          pipeStream.Dispose();
      }
      catch (Exception)
      {
      }
    }

    public void SendAndWaitForResponse(string SendStr)
    {
    }

    string m_inboundPipeName;
    string m_outboundPipeName;

    PipeSecurity m_ps;
  }

  public class PipeMessageEventArgs : EventArgs
  {
    public PipeMessageEventArgs(string a_message)
    {
      m_message = a_message;
    }

    public string Message
    {
      get { return m_message; }
    }

    private readonly string m_message;
  }
}
