namespace UserDialogs
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.IO.Pipes;
	using System.Text;
	using System.Text.Json;
	using System.Text.Json.Nodes;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Windows.Threading;
	using UIHelpers;

	// The "stayresident" process: a client of the named pipe that svservice opened. Each message on the
	// pipe is one line of JSON whose "type" names the subscriber that it is handed to, on the UI thread.
	// Notifications back to svservice go on the same pipe, one line of JSON each, with their "type".
	public class ResidentUserProcess
	{
		const int CONNECT_TIMEOUT_MILLISECONDS = 5000;

		private readonly Dictionary<string, UserNotificationManager> m_subscribers = new Dictionary<string, UserNotificationManager>();
		private readonly object m_writeLock = new object();
		private NamedPipeClientStream m_pipe;
		private StreamWriter m_writer;
		private Dispatcher m_dispatcher;
		private JsonObject m_notification;

		public void AddSubscriber(string strType, UserNotificationManager manager)
		{
			m_subscribers[strType] = manager;
		}

		// Called on the UI thread; connects and reads on another thread, and returns at once.
		public void Run(string strPipeName, int i32BufferSize, UInt32 uiFlags)
		{
			m_dispatcher = Dispatcher.CurrentDispatcher;
			Task.Run(() => ReadMessages(strPipeName, i32BufferSize, uiFlags));
		}

		private async Task ReadMessages(string strPipeName, int i32BufferSize, UInt32 uiFlags)
		{
			try
			{
				m_pipe = new NamedPipeClientStream(".", strPipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
				m_pipe.Connect(CONNECT_TIMEOUT_MILLISECONDS);
				m_writer = new StreamWriter(m_pipe, new UTF8Encoding(false)) { AutoFlush = true };
				var reader = new StreamReader(m_pipe, Encoding.UTF8, false, Math.Max(i32BufferSize, 128));

				string strLine;
				while ((strLine = await reader.ReadLineAsync()) != null)
				{
					Dispatch(strLine, uiFlags);
				}
				Log.WriteLog("The pipe " + strPipeName + " was closed.");
			}
			catch (Exception ex)
			{
				Log.WriteLog("Error on the pipe " + strPipeName + ": " + ex.Message);
			}
			Terminate();
		}

		private void Dispatch(string strLine, UInt32 uiFlags)
		{
			JsonDocument jsonDoc;
			string strType;
			try
			{
				jsonDoc = JsonDocument.Parse(strLine);
				strType = jsonDoc.RootElement.GetProperty("type").GetString();
			}
			catch (Exception ex)
			{
				Log.WriteLog("Error: Invalid message, error: " + ex.Message);
				return;
			}

			UserNotificationManager manager;
			if (!m_subscribers.TryGetValue(strType, out manager))
			{
				Log.WriteLog("No subscriber for a message of type " + strType);
				return;
			}
			m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => manager.Notify(jsonDoc, uiFlags)));
		}

		// The caller sets the fields of the notification, then sends it with SendNotification.
		public JsonObject CreateNotification(string strType)
		{
			m_notification = new JsonObject();
			m_notification["type"] = strType;
			return m_notification;
		}

		public bool SendNotification()
		{
			try
			{
				lock (m_writeLock)
				{
					m_writer.WriteLine(m_notification.ToJsonString());
				}
				return true;
			}
			catch (Exception ex)
			{
				Log.WriteLog("Error sending a notification: " + ex.Message);
				return false;
			}
		}

		public void Terminate()
		{
			m_pipe?.Dispose();
			m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => Application.Current?.Shutdown()));
		}
	}
}
