// Stand-in for Microsoft.Data.ConnectionUI's DataConnectionDialog (not served here): a WinForms
// dialog that builds a SQL Server connection string.
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.Data.ConnectionUI
{
  public class DataSource
  {
    public static readonly DataSource SqlDataSource = new DataSource("Microsoft SQL Server");
    public static readonly DataSource SqlFileDataSource = new DataSource("Microsoft SQL Server Database File");

    DataSource(string displayName) => DisplayName = displayName;

    public string DisplayName { get; }

    public override string ToString() => DisplayName;
  }

  public class DataProvider
  {
    public static readonly DataProvider SqlDataProvider = new DataProvider();
  }

  public class DataConnectionDialog : Form
  {
    readonly ComboBox source = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly ComboBox authentication = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly TextBox server = new TextBox(), user = new TextBox(), password = new TextBox { UseSystemPasswordChar = true };
    readonly TextBox database = new TextBox(), file = new TextBox();
    int top = 12;

    public DataConnectionDialog()
    {
      Text = "Connection Properties";
      ClientSize = new Size(420, 270);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      authentication.Items.AddRange(new object[] { "Windows Authentication", "SQL Server Authentication" });
      authentication.SelectedIndex = 0;
      Row("Data source:", source);
      Row("Server name:", server);
      Row("Authentication:", authentication);
      Row("User name:", user);
      Row("Password:", password);
      Row("Database name:", database);
      Row("Database file:", file);
      var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(240, top + 8) };
      var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(330, top + 8) };
      Controls.AddRange(new Control[] { ok, cancel });
      AcceptButton = ok;
      CancelButton = cancel;
      source.SelectedIndexChanged += (s, e) => Enable();
      authentication.SelectedIndexChanged += (s, e) => Enable();
    }

    void Row(string label, Control control)
    {
      Controls.Add(new Label { Text = label, Location = new Point(12, top + 3), AutoSize = true });
      control.Location = new Point(130, top);
      control.Width = 275;
      Controls.Add(control);
      top += 30;
    }

    void Enable()
    {
      user.Enabled = password.Enabled = authentication.SelectedIndex == 1;
      database.Enabled = SelectedDataSource != DataSource.SqlFileDataSource;
      file.Enabled = !database.Enabled;
    }

    public List<DataSource> DataSources { get; } = new List<DataSource>();

    public DataSource SelectedDataSource
    {
      get => source.SelectedItem as DataSource;
      set
      {
        if (!source.Items.Contains(value))
          source.Items.Clear();
        foreach (var dataSource in DataSources)
          if (!source.Items.Contains(dataSource))
            source.Items.Add(dataSource);
        source.SelectedItem = value;
        Enable();
      }
    }

    /// <summary>
    /// In this stub the selected provider is never read, and the connection string is always built
    /// for SQL Server. The real dialog builds it through the selected provider's connection
    /// properties.
    /// </summary>
    public DataProvider SelectedDataProvider { get; set; }

    public string ConnectionString
    {
      get
      {
        var builder = new SqlConnectionStringBuilder { DataSource = server.Text };
        if (SelectedDataSource == DataSource.SqlFileDataSource)
          builder.AttachDBFilename = file.Text;
        else if (database.Text.Length > 0)
          builder.InitialCatalog = database.Text;
        if (authentication.SelectedIndex == 0)
          builder.IntegratedSecurity = true;
        else
        {
          builder.UserID = user.Text;
          builder.Password = password.Text;
        }
        return builder.ConnectionString;
      }
      set
      {
        var builder = new SqlConnectionStringBuilder(value);
        server.Text = builder.DataSource;
        database.Text = builder.InitialCatalog;
        file.Text = builder.AttachDBFilename;
        authentication.SelectedIndex = builder.IntegratedSecurity ? 0 : 1;
        user.Text = builder.UserID;
        password.Text = builder.Password;
        if (file.Text.Length > 0 && DataSources.Contains(DataSource.SqlFileDataSource))
          SelectedDataSource = DataSource.SqlFileDataSource;
        Enable();
      }
    }

    /// <summary>
    /// This stub shows a fixed form with no Test Connection or Advanced button, unlike the real
    /// dialog.
    /// </summary>
    public static DialogResult Show(DataConnectionDialog dialog) => dialog.ShowDialog();
  }
}
