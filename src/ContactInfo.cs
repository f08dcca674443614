/*
 * Holds a user's contact details for an activation request and raises change notifications so a
 * bound UI stays current. The details are stored under a per-user registry key: Load copies any
 * stored values into the properties, and Save trims them before writing them back. The same object
 * can be written as indented UTF-8 JSON or as XML without namespace declarations. It also builds a
 * mail subject and a tab-aligned body from localized labels. Each new instance captures the
 * process-wide CAD version set through SetCadVersion, along with the machine name, the assembly
 * product version and the UI language.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace WELBETOR
{
namespace Activation
{
public class ContactInfo : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so the setters call this with no
    /// argument.
    /// </summary>
    void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// The path is relative to HKEY_CURRENT_USER, so each Windows user keeps separate details.
    /// </summary>
    const string _registryKey = @"Software\welbeTor\Activation";

    private string _organization = string.Empty;
    private string _firstName = string.Empty;
    private string _lastName = string.Empty;
    private string _mail = string.Empty;
	
    public string Organization
    {
        get { return _organization; }
        set
        {
            // The event is raised only on a real change, so assigning the same text causes no UI
            // refresh.
            if (_organization != value)
            {
                _organization = value;
                OnPropertyChanged();
            }
        }
    }

    public string FirstName
    {
        get { return _firstName; }
        set
        {
            if (_firstName != value)
            {
                _firstName = value;
                OnPropertyChanged();
            }
        }
    }

    public string LastName
    {
        get { return _lastName; }
        set
        {
            if (_lastName != value)
            {
                _lastName = value;
                OnPropertyChanged();
            }
        }
    }

    public string Mail
    {
        get { return _mail; }
        set
        {
            if (_mail != value)
            {
                _mail = value;
                OnPropertyChanged();
            }
        }
    }

	/// <summary>
	/// This is shared by all instances, and the CadVersion property reads it only when an instance
	/// is constructed. SetCadVersion must therefore run before a ContactInfo is created for that
	/// instance to carry the version.
	/// </summary>
	static string _cadVersion = String.Empty;

	public static void SetCadVersion(string version)
	{
		// Null, empty or whitespace input is stored as an empty string, which GetSummaryInfo then
		// treats as no version.
		if (String.IsNullOrWhiteSpace(version))
		{
			_cadVersion = String.Empty;
		}
		else
		{
			_cadVersion = version;
		}
    }

	public static string GetCadVersion()
	{
		return _cadVersion;
	}

    public static string GetAssemblyVersion()
    {
		var assembly = Assembly.GetExecutingAssembly();
		var fileInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
        return fileInfo.ProductVersion;
    }

    internal void Load()
    {
        // If the key does not exist yet, OpenSubKey returns null and every property keeps its
        // current value.
        using (var subKey = Registry.CurrentUser.OpenSubKey(_registryKey))
        {
            if (subKey != null)
            {
                object? value;
                value = subKey.GetValue("Organization");
                // A missing value leaves its property untouched, and ToString also accepts
                // registry values that are not strings.
                if (value != null) Organization = value.ToString()!;

                value = subKey.GetValue("FirstName");
                if (value != null) FirstName = value.ToString()!;

                value = subKey.GetValue("LastName");
                if (value != null) LastName = value.ToString()!;

                value = subKey.GetValue("Mail");
                if (value != null) Mail = value.ToString()!;
            }
        }
    }

    internal void Save()
    {
        // Trimming goes through the setters, so the bound UI shows the trimmed text that is about
        // to be stored.
        Organization = Organization.Trim();
        FirstName = FirstName.Trim();
        LastName = LastName.Trim();
        Mail = Mail.Trim();

        // CreateSubKey opens the key or creates it on first save, and each value is written as a
        // string.
        using (var subKey = Registry.CurrentUser.CreateSubKey(_registryKey))
        {
            subKey.SetValue("Organization", Organization);
            subKey.SetValue("FirstName", FirstName);
            subKey.SetValue("LastName", LastName);
            subKey.SetValue("Mail", Mail);
        }
    }

    internal void SaveJson(Stream stream)
    {
        // Every public property is serialized, including Type, which the XML output leaves out.
        var contactJson = JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);

        var jsonutf8 = Encoding.UTF8.GetBytes(contactJson);
        // GetBytes emits no byte-order mark, and the stream is left open for the caller to close.
        stream.Write(jsonutf8, 0, jsonutf8.Length);
    }

    internal void SaveXml(Stream stream)
    {
        var serializer = new XmlSerializer(typeof(ContactInfo), string.Empty);
        var namespaces = new XmlSerializerNamespaces();

        // Mapping the empty prefix to the empty namespace stops XmlSerializer from adding its
        // default xsi and xsd declarations.
        namespaces.Add(string.Empty, string.Empty);

        serializer.Serialize(stream, this, namespaces);
    }

    /// <summary>
    /// Type tags the record in JSON only.
    /// </summary>
    [XmlIgnore]
    public string Type { get; set; } = "ContactInfo";
    /// <summary>
    /// These initializers run once per instance, so each value is a snapshot taken at construction.
    /// </summary>
    public string MachineName { get; set; } = Environment.MachineName;
    public bool IsForTrial { get; set; } = false;
    public string ProductVersion { get; set; } = GetAssemblyVersion();
    public string CadVersion { get; set; } = GetCadVersion();
    public string Language { get; set; } = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

    public string ToLetterSubject()
    {
        var title = IsForTrial
            ? Properties.Resources.MailSubjectForTrial
            : Properties.Resources.MailSubject;

        // For example, a subject reads "title: HOST, First Last, Org".
        return title + ": " + MachineName + ", " + FirstName + " " + LastName + ", " + Organization;
    }

    public string ToLetterContent()
    {
        // Russian labels get extra tabs so that their values line up in the mail body.
        bool ru = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName == "ru";
        var sb = new StringBuilder();
        // Every underscore is stripped from the label text before it is used.
        sb.Append(Properties.Resources.OrganizationLabel.Replace("_", string.Empty) + "\t" + (ru ? "\t" : string.Empty) + Organization + Environment.NewLine);
        sb.Append(Properties.Resources.FirstNameLabel.Replace("_", string.Empty) + "\t" + (ru ? "\t\t" : string.Empty) + FirstName + Environment.NewLine);
        sb.Append(Properties.Resources.LastNameLabel.Replace("_", string.Empty) + "\t" + (ru ? "\t" : string.Empty) + LastName + Environment.NewLine);
        sb.Append(Properties.Resources.MailLabel.Replace("_", string.Empty) + "\t" + Mail + Environment.NewLine);
        sb.Append(Properties.Resources.MachineNameLabel.Replace("_", string.Empty) + "\t" + MachineName + Environment.NewLine);
        sb.Append(Environment.NewLine);
        // The additional-info heading is followed by blank lines, leaving space below it in the
        // body.
        sb.Append(Properties.Resources.AdditionalInfoLabel.Replace("_", string.Empty) + Environment.NewLine + Environment.NewLine + Environment.NewLine);
        return sb.ToString();
    }
}
}
}
