using System;
using System.Collections.Generic;
using System.Configuration;
using SelraNia.Server.ConfigurationLibrary;
using SelraNia.Server.ConfigurationLibrary.ConfigurationHelpers;

namespace SelraNia.EmailGateway.Logic.Tools
{
  /// <summary>
  /// Has only static members. The configs cache is shared by every caller in the process.
  /// </summary>
  public class ConfigTool
  {
    /// <summary>
    /// Entry name looked up in the connectionStrings section of the executable's own configuration
    /// file.
    /// </summary>
    public const string CONNECTION_NAME = "SelraNiaDB";

    /*
     * Declare: sensitiveConfigSection
     * 
     * Constant for the section in the setting file to be encrypted/decrypted.
     */
    private const String sensitiveConfigSection = "appSettings";

    /*
     * Declare: configs
     * 
     * Generic dictionary to buffer the configuration objects.
     */
    private static Dictionary<String, Configuration> configs = new Dictionary<string, Configuration>();

    /*
     * Function:    GetConfig
     * 
     * Retrieves the Configuration reference of a configuration file.
     * 
     * Parameters:
     * 
     *   configPath - File-system name of the configuration file.
     * 
     * Returns:
     * 
     *   The <Configuration> reference of the file.
     */
    public static Configuration GetConfig(String configPath)
    {
      // if no path was given, get the default (.exe) configuration file
      if (configPath is null)
        return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

      // get from buffer or read file if not in buffer
      if (!configs.ContainsKey(configPath))
      {
        // Files are cached by the exact path string, so two spellings of the same file load it
        // twice. A file edited after its first load is never re-read. The null path above bypasses
        // the cache and opens the executable's configuration again on every call.
        var map = new ExeConfigurationFileMap();
        map.ExeConfigFilename = configPath;
        var cfg = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
        // Later calls with the same path get this same object, including any in-memory changes
        // made to it.
        configs[configPath] = cfg;
      }
      return configs[configPath];
    }

    /*
     * Function:    ReadSettings
     * 
     * Reads a configuration parameter and converts to indicated type.
     * 
     * Parameter:
     * 
     *   key - Key ID string of the parameter.
     *   T(type) - Required type of the parameter.
     *   default - Value with which to initialise the parameter if not found.
     *     Set to null to keep type's default if not found.
     * 
     * Returns:
     * 
     *   The configuration value converted to type T on success.
     *   If the key isn't found, the default constant value (if one was given).
     *   Otherwise the type's default value.
     * 
     * Remarks:
     * 
     *   Throws an exception if the found configuration couldn't be converted to T.
    */
    public static T ReadSettings<T>(String key, T defaultValue)
    {
      // A null path selects the executable's own configuration file.
      return ReadSettings<T>(null, key, defaultValue);
    }

    /*
     * Function:    ReadSettings<T>
     * 
     * Reads a configuration parameter and converts to indicated type.
     * 
     * Parameter:
     * 
     *   configPath - File-system path of the configuration file.
     *   key - Key ID string of the parameter.
     *   T(type) - Required type of the parameter.
     *   default - Value with which to initialise the parameter if not found.
     *     Set to null to keep type's default if not found.
     * 
     * Returns:
     * 
     *   The configuration value converted to type T on success.
     *   If the key isn't found, the default constant value (if one was given).
     *   Otherwise the type's default value.
     * 
     * Remarks:
     * 
     *   Throws an exception if the found configuration couldn't be converted to T.
     */
    public static T ReadSettings<T>(String configPath, String key, T defaultValue)
    {
      // Returned unchanged when the key is absent or its value is null.
      T result = defaultValue;
      // The indexer yields null for a missing key rather than throwing.
      var setting = GetConfig(configPath).AppSettings.Settings[key];
      // An empty value is not treated as missing. For string T it returns "", and for int it makes
      // Convert.ChangeType throw FormatException. Conversion uses the current thread culture, so
      // reading "1.5" as double depends on the decimal separator. Nullable targets such as int?
      // throw InvalidCastException.
      if (setting != null && setting.Value != null)
        result = (T)Convert.ChangeType(setting.Value, typeof(T));
      return result;
    }

    /*
     * Function:    ReadSettings<T>
     * 
     * Reads a configuration parameter of a configuration file and converts to indicated type.
     * 
     * Returns:
     * 
     *   The configuration value converted to type T, or the type's default value if not found.
     */
    public static T ReadSettings<T>(String configPath, String key)
    {
      // default(T) is 0 for numbers, false for bool and null for reference types. A missing key
      // therefore cannot be told apart from a stored value equal to that default.
      return ReadSettings<T>(configPath, key, default(T));
    }

    /*
     * Function:    ReadSettings
     * 
     * Reads a configuration parameter and converts to <bool> type.
     * 
     * Parameter:
     * 
     *   key - Key ID string of the parameter.
     *   default - Value with which to initialise the parameter if not found
     *     or if failed to convert.
     * 
     * Returns:
     * 
     *   The configuration value
     *   converted to bool type if succeeded;
     *   Otherwise the default constant value.
     */
    public static bool ReadSettings(String key, bool defaultValue)
    {
      // A call such as ReadSettings("k", true) binds to this overload rather than the generic one,
      // so bad text falls back to the default instead of throwing. The default is passed as "True"
      // or "False", so a missing key parses back to defaultValue. TryParse accepts only true or
      // false, in any case and with surrounding whitespace. Values such as "1" or "yes" also give
      // defaultValue.
      bool result = false;
      if (!bool.TryParse(ReadSettings<String>(null, key, defaultValue.ToString()), out result))
        result = defaultValue;
      return result;
    }

    /*
     * Function:      ReadConnectionString
     * 
     * Reads application's database's connection string from the settings file.
     * 
     * Parameters:
     * 
     *   defaultValue - If the connection string is missing from the settings file,
     *     the given default value is returned.
     * 
     * Returns:
     * 
     *   Connection string for the SelraNia database.
     *   
     * Exceptions:
     * 
     *   ConfigurationErrorsException on failure to read or interpret
     *   the settings file.
     */
    public static String ReadConnectionString(String defaultValue)
    {
      // Always reads the executable's configuration. Files loaded through a path in GetConfig are
      // not consulted here.
      var appConfig = GetConfig(null);
      var connections = appConfig.ConnectionStrings;
      var connection = connections.ConnectionStrings[CONNECTION_NAME];
      // A missing entry returns defaultValue, but an entry whose connectionString attribute is
      // empty returns that empty string.
      if (connection != null)
        return connection.ConnectionString;

      return defaultValue;
    }

    /*
     * Function:     Encrypt
     * 
     * Encrypts or decrypts the email gadget's settings file appSettings section.
     * 
     * Parameters:
     * 
     *   path - The path, relative to the application executable file,
     *     to the settings file.
     *   encrypt - If true, encrypts the settings section;
     *     if false, decrypts the settings section.
     */
    public static void Encrypt(String path, bool encrypt)
    {
      // Only the appSettings section is protected or unprotected. Other sections in the same file,
      // connectionStrings included, stay as they are.
      if (encrypt)
        ConfigProtector.Protect(path, sensitiveConfigSection);
      else
        ConfigProtector.Unprotect(path, sensitiveConfigSection);
    }

    /*
     * Type: Keys
     * 
     * Collection of string constants representing the Setting's Parameters'
     * keys which configure the gateway.
     */
    public sealed class Keys
    {
      /*
       * Group: Key constants
       * 
       * _GatewayTasks_ - Comma separated list of gateway activities to undertake,
       *    valid options are EmailGatewayPoint ('GatewayPoint') and EmailGatewayExport ('GatewayExport').
       * _TimerInterval_ - Number of seconds after which the email gateway hadle is run.
       * _ServerPlugins_ - Comma separated list of email server plugins, must be implemented in DLL file
       *     of the same name in the program directory, for example: 'MicrosoftExchange'.
       * _ConfigLocation_ - FS path for the primary Settings file of the application
       *    (without the '.config' extension), relative to the application path.
       * _ValidateSender_ - Indicates whether or not an email's sender must exist as
       *    a known email user of the system.
       * _ResponsePhrase_ - Key for the response phrase template to be returned to sender
       *    on successful processing of an email, containing a number of format strings
       *    representing the new document's fields, data and ID.
       * _MaxFailures_ - Maximum number of allowed failures before deleting a processed email.
       * _NoDescription_ - Indicates wether a new email creates a document without the
       *     message as description field (valuable and metta).
       * _NoDisconnection_ - Wether to keep a connection to the email server open between
       *     register email requests. The server must support this mode. SQL Identity field creation
       *     is high risky when NoDisconnection=True as IsSystem set to false thus it doesn't
       *     undergoes table triggers.
       *     
       * _Email_ - Group key for email inbox parameters.
       * _Protocol_ - Specific protocol name for the email classes: '*POP3'* or '*MAPI32*'.
       * _Address_ - Email address of the inbox.
       * _Username_ - Name of the email user.
       * _Password_ - Password of the email user.
       * 
       * _DefaultTypeId_ - Unique ID of the document type for new documents
       *    created from emails.
       * _DefaultUserId_ - Unique ID of the default user whose credentials are
       *     used to create new documents.
       * _RecipientsIds_ - Unique IDs, whose credentials are used to create new document.
       * _SubjectFormat_ - Change the format of the newly created documents subject, the string can include codes for new document fields and one constant "--WithoutBlockSeparators--",
       *         the following are the supported codes:
       *         | <br>
       *         | ________________________________ | __________________________________ |
       *         | <b><#SenderName#></b> | Will be replaced with sender name (FROM:) including other senders in case of CC. |
       *         | <b><#RecipientsName#></b> | Will be replaced with recipients names (TO:, CC:). |
       *         | <b><#MailSubject#></b> | original message mail subject line. |
       *         | <b><#MailSubjectNoReFwd#></b> | original message mail subject line without all "re:","fwd:" occurrences. |
       *         | <b><#Customer#></b> | Customer name from config file. |  
       *         | <b><#TypeName#></b> | Document Type name. |  
       *         | <b><#MyUserName#></b> | name for the user in SelraNia context. |
       *         | <b><#MyStartTime#></b> | creation date.|
       *         | <b><#MyID#></b> | doc id.|
       *         | <b><#MyDocTypeID#></b> | type id.|
       *         | <b><#SenderDomain#></b> | mail domain (second component if sender mail address is comma separated full name @ address) |
       *         | <b><#SenderAddress#></b> | mail address (second component if sender mail address is comma separated full name @ address) |
       *         | <b><#field_ID#></b> | field value (customization added) |
       *         
       * _SubjectIgnore_ - A comma (,) separated list of subject line prefixes which if appear in mail subject line are removed when creating new document.
       * _DescriptionFormat_ - Change the format of the newly created documents description, the string can include codes for new document fields, view list of supported codes in the _SubjectFormat_ documentation above.
       * _ResponseLength_ - Maximum length of a gateway response in the email subject.
       * _SenderFieldId_ - Unique ID of the document field in which, new documents'
       *    source email senders should be placed. Valid only if text.
       * _ToUserDocRight_ - Right that should be given in the [toUser] attribute of documents created from emails, valid options are _Full, Delete, Edit, Read, None_.
       * _CcUserDocRight_ - Right that should be given in the [ccUser] attribute of documents created from emails, valid options are _Full, Delete, Edit, Read, None_.
       * _ControlEmail_ - Email address to send attachments created from email source. Please pay attention that on Exchnage server this might be dangerous 
       *       as Exchange database might grow dramatically (only HTML format emails fatures attachments). Acts as confiiguration flag as well in " <AtachLinkDocOnPublish> ".
       * _AttachmentName_ - The attachment name.
       * _TemplateCreatedBy_ - Doc template ID for all documents.
       * _TemplateCreatedByDelegate_ - Doc template ID for delegates.
       * _NumberOfParseForFields_ - Number of lines of email body to look for extra fields, default to 5.
       * _CustomerName_ - The Customer name used by _SubjectFormat_ and _SubjectIgnore_.
       * _DuplicatesSearchXDaysBefore_ - Number of days to look back (from today) in order to detect sender duplicated subject line, to avoid creating a duplicated document.
       *     The search is applied (horizontally) on the SelraNia database, to active documents with the same subject line of the incoming task.
       *     (This flag works in conjunction with the SubjectFormat and _SubjectIgnore_/ENV_CustomerName constants that remove or replace text in the subject line.)
       * _DuplicatesIncludeSubject_ - If true (default is false) duplicated check will consider subject line as well (and not only incegoing emails
       *     sender and text body). This flag exists as some customers to want to have duplicated subject line.
       * _AtachLinkDocOnPublish_ - Whether to create Attachements when documents were created from email, to allwo easy Navigation.
       * _DelayInSeconds_ - Time (in seconds) passed between each gateway cycle.
       * _ExternalParametersCSV_ - CVS (comma separated value) with inbox configuration
       *   that can override the subject line.
       *    
       * _Culture_ - Hard coded name of culture for resources, e.g. "en-GB", see <Link> <http://msdn.microsoft.com/en-us/library/ms533052(v=VS.85).aspx>.
       * _Properties_ - Send a response to the originator of the email for any general failure, success,
       *    or email sender does not match any user.
       */
      public const String GatewayTasks = "GatewayTasks";
      /// <summary>
      /// Each value is the literal key attribute used in existing settings files. Changing a string
      /// stops those files from being read under it, while renaming only the constant does not.
      /// </summary>
      public const String TimerInterval = "TimerInterval";
      public const String ServerPlugins = "ServerPlugins";
      public const String ConfigLocation = "ConfigLocation";
      public const String ValidateSender = "ValidateSender";
      public const String ResponsePhrase = "ResponsePhrase";
      public const String MaxFailures = "MaxFailures";
      public const String NoDescription = "NoDescription";
      public const String NoDisconnection = "NoDisconnection";
      public const String Email = "Email";
      public const String Protocol = "Protocol";
      public const string Address = "Address";
      public const String Username = "Username";
      public const String Password = "Password";
      public const String DefaultTypeId = "DefaultTypeId";
      public const String DefaultUserId = "DefaultUserId";
      public const String RecipientsIds = "RecipientsIds";
      public const string SubjectFormat = "SubjectFormat";
      public const string SubjectIgnore = "SubjectIgnore";
      public const string DescriptionFormat = "DescriptionFormat";
      public const String ResponseLength = "ResponseLength";
      public const String SenderFieldId = "SenderFieldId";
      public const String ToUserDocRight = "ToUserDocRight";
      public const String CcUserDocRight = "CcUserDocRight";
      public const string ControlEmail = "ControlEmail";
      public const string AttachmentName = "AttachmentName";
      public const String TemplateCreatedBy = "TemplateCreatedBy";
      public const String TemplateCreatedByDelegate = "TemplateCreatedByDelegate";
      public const String NumberOfParseForFields = "NumberOfParseForFields";
      public const String CustomerName = "CustomerName";
      public const String DuplicatesSearchXDaysBefore = "DuplicatesSearchXDaysBefore";
      public const String DuplicatesIncludeSubject = "DuplicatesIncludeSubject";
      public const String AtachLinkDocOnPublish = "AtachLinkDocOnPublish";
      public const String DelayInSeconds = "DelayInSeconds";
      public const String ExternalParametersCSV = "ExternalParametersCSV";
      public const String Culture = "Culture";
      public const String Properties = "Properties";
    }
  }
}
