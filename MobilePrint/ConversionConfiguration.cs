/*
 * Reads the conversion XML file and builds three lookups: the set of converter names, an ordered
 * queue of converter names for each file extension, and a key/value map of options. The
 * constructor loads the root element once and then fills the extension mappings and the options
 * from it, in that order. The properties have private setters and are only assigned by these
 * parsing steps during construction.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Contracts;
using NLog;

namespace MobilePrint
{
  /// <summary>
  /// Loads conf/conversion.config once at construction; a missing or malformed file makes
  /// construction throw.
  /// </summary>
  public class ConversionConfiguration : IConversionConfiguration
  {
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// This is a relative path, so it resolves against the process's current directory; the debug
    /// log shows the full resolved path.
    /// </summary>
    private const string conversionConfigFilepath = "conf/conversion.config";

    public HashSet<string> ConverterNames { get; private set; }

    public Dictionary<string, Queue<string>> ExtensionConverters { get; private set; }

    public Dictionary<string, string> Options { get; private set; }

    public ConversionConfiguration()
    {
      var configuration = LoadConfigurationFromFile();
      ParseExtensions(configuration);
      ParseOptions(configuration);
    }

    private XElement LoadConfigurationFromFile()
    {
      logger.Debug("Reading configuration from [{0}] file.", Path.GetFullPath(conversionConfigFilepath));
      try
      {
        using (var reader = File.OpenText(conversionConfigFilepath))
        {
          var document = XDocument.Load(reader);
          // Element returns null if the root is not named conversionConfig, and the parsing steps
          // that follow then throw on that null.
          return document.Element("conversionConfig");
        }
      }
      catch (XmlException exception)
      {
        logger.Error(exception, @"Error while reading configuration from [{0}] file. File is probably corrupted or missing, cannot continue.", Path.GetFileName(conversionConfigFilepath));
        // Only XML parse errors are logged here. A missing file raises a file-system exception
        // from File.OpenText, which passes through without this log entry.
        throw;
      }
    }

    private void ParseExtensions(XElement configuration)
    {
      ConverterNames = new HashSet<string>();
      ExtensionConverters = new Dictionary<string, Queue<string>>();

      ConverterNames.Add("noConversion");
      // .pdf is seeded with noConversion before the file is read, so a .pdf entry in the file is
      // queued after it instead of replacing it.
      ExtensionConverters[".pdf"] = new Queue<string>(new []{"noConversion"});

      // An element with an empty convert-by value is skipped. An element with no convert-by
      // attribute at all throws, because Attribute returns null and .Value is then read from it.
      var extensionConverterSettings = configuration.Elements("for").Where(e => !string.IsNullOrEmpty(e.Attribute("convert-by").Value));

      foreach (var configurationElement in extensionConverterSettings)
      {
        var converterName = configurationElement.Attribute("convert-by").Value;
        ConverterNames.Add(converterName);

        // The list is split on commas, each part is trimmed and blank parts are dropped; for
        // example ".doc, .docx," yields ".doc" and ".docx". Dictionary keys use the default
        // case-sensitive comparer.
        foreach (var extension in configurationElement.Attribute("extensions").Value.Split(',').Select(e => e.Trim()).Where(e => !string.IsNullOrEmpty(e)))
        {
          AddConverterForExtension(converterName, extension);
        }
      }
    }

    private void AddConverterForExtension(string converterName, string extension)
    {
      Queue<string> converterForExtension;
      // An extension listed under several elements collects each converter name, and the queue
      // keeps the order in which the elements appear in the file.
      if (!ExtensionConverters.TryGetValue(extension, out converterForExtension))
      {
        converterForExtension = new Queue<string>();
        ExtensionConverters.Add(extension, converterForExtension);
      }

      converterForExtension.Enqueue(converterName);
    }

    private void ParseOptions(XContainer configuration)
    {
      Options = new Dictionary<string, string>();

      // An options element is required: without it Element returns null and the call to Elements
      // throws.
      var options = configuration.Element("options").Elements();
      logger.Debug($"Logging conversion.config options. Count [{options.Count()}].");
      foreach (var option in options)
      {
        string key = option.Attribute("key").Value;
        string value = option.Attribute("value").Value;

        // Add throws ArgumentException on a repeated key, so each option key may appear only once.
        Options.Add(key, value);
        logger.Debug($"Found conversion.config option : {key}=[{value}].");
      }
    }
  }
}
