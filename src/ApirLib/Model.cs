using System.Collections.Generic;

namespace ApirLib
{
  /// <summary>
  /// The API_&lt;resource&gt;_&lt;verb&gt; procedures of a database, one controller a resource.
  /// </summary>
  public class Model
  {
    public List<ControllerInfo> controllers = new List<ControllerInfo>();
  }

  public class ControllerInfo
  {
    public string name;
    public List<ProcInfo> procs = new List<ProcInfo>();
  }

  public class ProcInfo
  {
    public string name;
    /// <summary>Get, Post, Put or Delete.</summary>
    public string verb;
    public List<ParamInfo> parameters = new List<ParamInfo>();
  }

  public class ParamInfo
  {
    public string name;
    public string sqlType;
    public int length;
    public bool output;
  }

  /// <summary>
  /// A table's columns, for generating its procedures.
  /// </summary>
  public class TableModel
  {
    public string table;
    public string resource;
    public List<ColumnInfo> columns = new List<ColumnInfo>();
  }

  public class ColumnInfo
  {
    public string name;
    /// <summary>The SQL type with its length, e.g. nvarchar(50).</summary>
    public string sqlType;
    public bool nullable;
    public bool identity;
    public bool primaryKey;
  }
}
