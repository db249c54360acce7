/*
 * Holds a model's database connection settings and output folder, and derives the model, code and
 * extension-code file names from the owning Model's file name. The file name properties cast Owner
 * to Model, so they need a Model owner.
 */
using System;
using System.IO;

namespace pelterel.Valviza.Design
{
  public class ModelDesign : BaseItem
  {
    /// <summary>
    /// Extension used for the model file. This is a mutable static field, so changing it affects
    /// every instance.
    /// </summary>
    public static string ModelFileType = "sxm";
    
    [Field]
    public DbProviders DbProvider { get { return GetEnum<DbProviders>("DbProvider"); } set { SetEnum<DbProviders>("DbProvider", value); } }
    [Field]
    public string Server { get { return GetStringNotNull("Server"); } set { SetStringNotNull("Server", value); } }
    [Field]
    public string Database { get { return GetStringNotNull("Database"); } set { SetStringNotNull("Database", value); } }
    [Field]
    public bool IntegratedSecurity { get { return GetBool("IntegratedSecurity", false); } set { SetBool("IntegratedSecurity", value); } }
    [Field]
    public string User { get { return GetStringNotNull("User"); } set { SetStringNotNull("User", value); } }
    /// <summary>
    /// Unlike the neighbouring settings, Password is a plain auto-property without [Field] and does
    /// not go through the BaseItem accessors.
    /// </summary>
    public string Password { get; set; }
    private string _path = string.Empty;
    /// <summary>
    /// Null becomes empty, and surrounding whitespace is trimmed.
    /// </summary>
    public string Path { get { return _path; } set { _path = (value ?? string.Empty).Trim(); } }
    public string FullFilename_Model { get { return System.IO.Path.Combine(Path, Filename_Model); } }
    /// <summary>
    /// Example: an owner Filename of Orders.xml gives Orders.sxm here, and Orders.cs and
    /// Orders.ext.cs below. The Full... properties combine each of these with Path.
    /// </summary>
    public string Filename_Model { get { return System.IO.Path.GetFileNameWithoutExtension(((Model)Owner).Filename) + "." + ModelFileType; } }
    public string FullFilename_Code { get { return System.IO.Path.Combine(Path, Filename_Code); } }
    public string Filename_Code { get { return System.IO.Path.GetFileNameWithoutExtension(((Model)Owner).Filename) + ".cs"; } }
    public string FullFilename_ExtCode { get { return System.IO.Path.Combine(Path, Filename_ExtCode); } }
    public string Filename_ExtCode { get { return System.IO.Path.GetFileNameWithoutExtension(((Model)Owner).Filename) + ".ext.cs"; } }
    [Field]
    public decimal Scale { get { return GetDecimal("Scale", 1); } set { SetDecimal("Scale", value); } }
  }
}
