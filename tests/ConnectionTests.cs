using System;
using System.Diagnostics;
using System.Text;

using Xunit;

namespace Tests
{
  public class ConnectionTests
  {
    /// <summary>Drives the dialog with xdotool on the display that xvfb-run gives; skipped without one.</summary>
    [Fact]
    public void ConnectionDialogWritesTheNewConnectionString()
    {
      if (Environment.GetEnvironmentVariable("DISPLAY") == null)
        return;
      var apir = new ApirProcess();
      apir.Json = "{ \"ConnectionString\": \"Server=old;Database=old;User Id=sa;Password=pw\" }";
      var dialog = apir.Start("connection", new StringBuilder());
      // "type" takes the rest of a command line as its text, so each ends a command.
      Process.Start("xdotool", "search --sync --name \"Connection Properties\" windowfocus --sync sleep 2 "
        + "key Tab type db.example").WaitForExit();
      Process.Start("xdotool", "key Tab Tab Tab Tab type sales").WaitForExit();
      Process.Start("xdotool", "sleep 1 key Return").WaitForExit();
      if (!dialog.WaitForExit(30000))
        dialog.Kill();
      Assert.Contains("\"ConnectionString\": \"Data Source=db.example;Initial Catalog=sales;User ID=sa;Password=pw\"", apir.Json);
    }
  }
}
