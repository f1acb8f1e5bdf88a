/*
 * An NLog target turns each log event into a JSON message with a local timestamp, level and
 * application key, and POSTs it synchronously to Destination; Program registers it under the name
 * WebTarget.
 */
using Newtonsoft.Json;
using NLog;
using NLog.Targets;
using NLog.Config;

using System;
using System.IO;
using System.Net;
using System.Text;

namespace NLog.WebLog
{
	[Target ("WebTarget")]
	public class WebTarget : TargetWithLayout
	{
    /// <summary>
    /// Destination used when the target is created without arguments.
    /// </summary>
    public WebTarget()
    {
      Destination = "localhost";
    }

    public WebTarget(string Destination)
    {
      this.Destination = Destination;
    }


    [RequiredParameter]
    public string Destination { get; set; }

    [RequiredParameter]
    public string ApplicationKey{ get; set; }

		/// <summary>
		/// Blocks for one HTTP round trip per event; an exception from DoRequest propagates out of
		/// this method.
		/// </summary>
		protected override void Write (LogEventInfo logEvent)
		{
			string logMessage = this.Layout.Render (logEvent);

			LogMessage msg = new LogMessage ();
			msg.Message = logMessage;
			// Records the local time of the write, not the event's own timestamp and not UTC.
			msg.SourceDate = System.DateTime.Now;
      msg.ApplicationKey = this.ApplicationKey;
      msg.Level = logEvent.Level.ToString();
      
			string jsonFormatted = Newtonsoft.Json.JsonConvert.SerializeObject (msg);
			DoRequest (this.Destination, jsonFormatted);

		}

		public class LogMessage
		{
			public DateTime SourceDate { get; set; }

			public string Message { get; set; }

      public string Level { get; set; }

      public string ApplicationKey { get; set; }
    }

    public static void DoRequest(string url, string postData)
    {
      System.Net.WebRequest webRequest = WebRequest.Create(url);
      webRequest.Method = "POST";
      byte[] byteArray = Encoding.UTF8.GetBytes(postData);
      webRequest.ContentType = "application/json";
      // ContentLength must be set before the request stream is opened.
      webRequest.ContentLength = byteArray.Length;
      using (Stream dataStream = webRequest.GetRequestStream())
        dataStream.Write(byteArray, 0, byteArray.Length);
      // GetResponse throws WebException on a non-success status; the response body is read and
      // discarded. The streams and the response are closed when a read or write fails too.
      using (WebResponse response = webRequest.GetResponse())
      using (StreamReader reader = new StreamReader(response.GetResponseStream()))
      {
        reader.ReadToEnd();
      }

    }
  }
}
