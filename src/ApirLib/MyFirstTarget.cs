using NLog;
using NLog.LayoutRenderers;
using NLog.Targets;

using System;
using System.Text;

namespace MyNamespace
{
  /// <summary>
  /// Writes each rendered log event to the console; registered as "MyFirst".
  /// </summary>
  [Target("MyFirst")]
  public sealed class MyFirstTarget : TargetWithLayout
  {
    protected override void Write(LogEventInfo logEvent)
    {
      Console.WriteLine(Layout.Render(logEvent));
    }
  }

  /// <summary>
  /// Renders "hello world!"; registered as "hello-world".
  /// </summary>
  [LayoutRenderer("hello-world")]
  public class HelloWorldLayoutRenderer : LayoutRenderer
  {
    protected override void Append(StringBuilder builder, LogEventInfo logEvent)
    {
      builder.Append("hello world!");
    }
  }
}
