using System;

using System.Collections.Generic;
using System.Windows.Forms;
using log4net;
using System.Diagnostics;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.DirectoryServices;
using System.IO;
using System.Net;
using System.Security.Principal;

namespace OutlookAddIn2010
{
    
    class ToolboxUtil
    {

        private static readonly ILog log = log4net.LogManager.GetLogger(typeof(ToolboxUtil));
        /// <summary>
        /// Lookups try this path first and fall back to the Wow6432Node variant below, which holds
        /// values written through the 32-bit registry view.
        /// </summary>
        private const string WINDOWS_RAINBOW_REGISTRY_PATH = "Software\\Lormevan-Talrovio Enterprise\\Rainbow";
        private const string WINDOWS64_RAINBOW_REGISTRY_PATH = "Software\\Wow6432Node\\Lormevan-Talrovio Enterprise\\Rainbow";

        private const string RAINBOW_EXE_NAME = "Rainbow";

        // Key used to encrypt the phone number and store cypher text in LDAP database for CTI client.
        private static readonly string KEY = @"<ENCRYPTION_KEY>";
   
        // pause, wait are separator characters when using Tapi
        private static readonly char PAUSE = ',';
        private static readonly char WAIT = ';';
        /// <summary>
        /// Uppercase only; IsNonSeparator compares the exact character.
        /// </summary>
        private static readonly char WILD = 'N';

        /// <summary>
        /// Logs the first and last character.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns></returns>
        public static String LogFirstAndLastCharacter(string text)
        {
            String textToLog = String.Empty;
            // When personal info logging is on, the text comes back unmasked before the null
            // check, so null is returned as null here.
            if (ThisAddIn.logPersonalInfo is true)
            { 
                return text;
            }
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }

            textToLog = text.Substring(0, 1);

            // One star replaces each inner character. For example, "alice" (5 chars) becomes
            // "a***e", "ab" stays "ab", and a single character is returned as is.
            if (text.Length > 1)
            {
                int count;
                int stop = text.Length - 2;
                for (count = 0; count < stop; count++)
                {
                    textToLog += '*';
                }

                textToLog += text.Substring(text.Length - 1);
                return textToLog;
            }
            return textToLog;
        }

        /// <summary>
        /// Logs the email.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns></returns>
        public static String LogEmail(string text)
        {
            String email = String.Empty;
            String domain = String.Empty;

            if (string.IsNullOrEmpty(text))
            {
                return "";
            }

            int position = text.IndexOf('@');

            if (position > 0)
            {
                email = text.Substring(0, position);
                domain = text.Substring(position + 1);
            }

            return LogFirstAndLastCharacter(email) + '@' + LogFirstAndLastCharacter(domain);

        }

        /// <summary>
        /// Logs the emails.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <returns></returns>
        public static String LogEmails(List<String> list)
        {
            String results = String.Empty;
            // A null list throws here. Every entry, including the last, is followed by ';', and an
            // empty list gives "".
            foreach (var item in list)
            {
                results += LogEmail(item) + ';';
            }
            return results;
        }

        /// <summary>
        /// Logs the phone number.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns></returns>
        public static String LogPhoneNumber(string text)
        {
            String phoneToLog = String.Empty;
            if (string.IsNullOrEmpty(text))
            {
                return phoneToLog;
            }

            // The empty check runs before the personal info flag here, so null always becomes ""
            // in this method.
            if (ThisAddIn.logPersonalInfo is true)
            {
                return text;
            }

            int count;
            int length = text.Length;

            // Numbers of six characters or fewer are logged in full. Longer ones keep the first
            // and last three, so a 10-digit number becomes "012****789".
            if (length <= 6)
            {
                return text;
            }

            phoneToLog = text.Substring(0, 3);
            for (count = 0; count < length - 6; count++)
            {
                phoneToLog += '*';
            }
            phoneToLog += text.Substring(length - 3, 3);
            return phoneToLog;
        }

        /// <summary>
        /// Logs the phones objects list.
        /// </summary>
        /// <param name="phones">The phones.</param>
        /// <returns></returns>
        public static String LogPhonesObjectsList(List<ThisAddIn.Phone> phones)
        {
            StringBuilder phonesLog = new StringBuilder("\n\tPhones:");
            if (phones != null && phones.Count > 0)
            {
                for (int i = 0; i < phones.Count; i++)
                {
                    phonesLog.Append("\n\t\t");
                    phonesLog.Append(phones[i].type.ToString("G"));
                    phonesLog.Append(": [");

                    // ByName entries carry an email address instead of a number, so they are
                    // masked with the email rule.
                    if (phones[i].type == ThisAddIn.DeviceType.ByName)
                    {
                        phonesLog.Append(LogEmail(phones[i].EmailAddress));
                    }
                    else
                    {
                        phonesLog.Append(LogPhoneNumber(phones[i].Number));
                    }
                    phonesLog.Append("]");
                }

            }
            else
                phonesLog.Append("\n\t\tNo phone number");

            return phonesLog.ToString();
        }

        /// <summary>
        /// Reads the HKLM key.
        /// </summary>
        /// <param name="keyName">KEY_PATH</param>
        /// <param name="defaultValueKey">defaultValue</param>
        public static string ReadHKLMKey(string subKeyName, string keyName, string defaultValueKey)
        {
            return ReadRegistryKey("HKLM", subKeyName, keyName, defaultValueKey);
        }

        /// <summary>
        /// Reads the HKCU key.
        /// </summary>
        /// <param name="keyName">KEY_PATH</param>
        /// <param name="defaultValueKey">defaultValue</param>
        public static string ReadHKCUKey(string subKeyName, string keyName, string defaultValueKey)
        {
            return ReadRegistryKey("HKCU", subKeyName, keyName, defaultValueKey);
        }

        /// <summary>
        /// Sets the HKCU key.
        /// </summary>
        /// <param name="subKeyName">HKCU path name</param>
        /// <param name="keyName">KEY_PATH</param>
        /// <param name="valueKey">value for the key</param>
        public static string SetHKCUKey(string subKeyName, string keyName, string valueKey)
        {
            return SetRegistryKey("HKCU", subKeyName, keyName, valueKey);
        }

        /// <summary>
        /// Sets the HKLM key.
        /// </summary>
        /// <param name="subKeyName">HKLM path name</param>
        /// <param name="keyName">KEY_PATH</param>
        /// <param name="valueKey">value for the key</param>
        public static string SetHKLMKey(string subKeyName, string keyName, string valueKey)
        {
            return SetRegistryKey("HKLM", subKeyName, keyName, valueKey);
        }

        private static string SetRegistryKey(string kind, string subKeyName, string keyName, string defaultValueKey)
        {
            RegistryKey tmpKey;

            string Rvalue = null;

            try
            {
                switch (kind)
                {
                    case "HKLM":
                        // CreateSubKey creates the whole path if it is missing and opens it
                        // writable. Under HKLM this normally needs administrative rights, and a
                        // refusal lands in the catch.
                        tmpKey = Registry.LocalMachine.CreateSubKey(subKeyName);
                        break;

                    case "HKCU":
                        tmpKey = Registry.CurrentUser.CreateSubKey(subKeyName);
                        break;

                    default:
                        log.Warn($"Only HKLM and HKCU are supported - not [{kind}]");
                        return null;
                }
            }
            catch
            {
                log.Warn($"Impossible to open subKey [{subKeyName}] from [{kind}]");
                return null;
            }

            if (tmpKey != null)
            {
                try
                {
                    // A string value is written as REG_SZ.
                    tmpKey.SetValue(keyName, defaultValueKey);

                    tmpKey.Close();
                }
                catch
                {
                    log.Warn($"{kind} Registry key [{keyName}] in [{subKeyName}] cannot bet set !");
                }
            }
            else
            {
                log.Warn($"Impossible to open subKey [{subKeyName}] from [{kind}]");
            }

            return Rvalue;
        }

        private static string ReadRegistryKey(string kind, string subKeyName, string keyName, string defaultValueKey)
        {

            RegistryKey tmpKey;

            // The default is returned when the hive is unsupported, the subkey cannot be opened,
            // the value is absent, or the read throws.
            string Rvalue = defaultValueKey;

            try
            {
                switch (kind)
                {
                    case "HKLM":
                        // OpenSubKey opens read-only. A missing subkey gives null rather than an
                        // exception.
                        tmpKey = Registry.LocalMachine.OpenSubKey(subKeyName);
                        break;

                    case "HKCU":
                        tmpKey = Registry.CurrentUser.OpenSubKey(subKeyName);
                        break;

                    default:
                        log.Warn($"Only HKLM and HKCU are supported - not [{kind}]");
                        return Rvalue;
                }
            }
            catch
            {
                log.Warn($"Impossible to open subKey [{subKeyName}] from [{kind}]");
                return Rvalue;
            }


            if (tmpKey != null)
            {
                try
                {
                    Object value = tmpKey.GetValue(keyName);
                    if (value != null)
                    {
                        // Non-string values are converted with ToString, so a DWORD 1 reads as "1"
                        // and a multi-string value reads as its array type name.
                        Rvalue = value.ToString();

                        if (Rvalue != null)
                        {
                            log.Info($"{kind} Registry key [{keyName}] in [{subKeyName}] = [{Rvalue}]");
                        }
                    }
                }
                catch
                {
                    log.Warn($"{kind} Registry key [{keyName}] in [{subKeyName}] cannot be read.");
                }
                tmpKey.Close();
            }
            else
            {
                log.Warn($"Impossible to open subKey [{subKeyName}] from [{kind}]");
            }

            return Rvalue;
        }


        /// <summary>
        /// Encrypt a string.
        /// </summary>
        /// <param name="ToEncrypt">The string to encrypt.</param>
        /// <param name="useHasing">If TRUE, it uses MD5 to hash the key ...</param>
        /// <returns>The encrypted string.</returns>
        /// <example> string sTest = Encrypt("Hello World", true);</example>
        public static string Encrypt(string ToEncrypt, bool useHasing)
        {
            try
            {
                byte[] keyArray;

                // A null input throws inside the try and yields "", the same as any other failure.
                byte[] toEncryptArray = UTF8Encoding.UTF8.GetBytes(ToEncrypt);

                // Encrypt and Decrypt must be called with the same useHasing value or the text
                // cannot be recovered. With hashing, MD5 yields a 16-byte key, which TripleDES
                // uses as a two-key key.
                if (useHasing)
                {
                    // We're using hashing we first use MD5 to get a key from the string
                    MD5CryptoServiceProvider hash = new MD5CryptoServiceProvider();

                    // Compute the MD5 hash.
                    keyArray = hash.ComputeHash(UTF8Encoding.UTF8.GetBytes(KEY));

                    // Clear the content of the hash object.
                    hash.Clear();
                }
                else
                {
                    // We don't use hasing, we use the KEY as the key
                    keyArray = UTF8Encoding.UTF8.GetBytes(KEY);
                }


                // Create a new instance of the TripleDESCryptoServiceProvider class
                TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();

                tdes.Key = keyArray;        // Set the secret key for the TripleDES algorithm.
                // ECB with a fixed key is deterministic: the same input always gives the same
                // cipher text. Output is padded to 8-byte blocks, so "Hello World" (11 bytes)
                // becomes 16 bytes, which is 24 Base64 characters.
                tdes.Mode = CipherMode.ECB; // Mode of operation. There are other 4 modes.
                tdes.Padding = PaddingMode.PKCS7;       // Padding mode (if any extra byte needed).

                // Transform the specified byte array using the specified cryptographic transform.
                ICryptoTransform cTransform = tdes.CreateEncryptor();
                byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);

                tdes.Clear();

                // Return the encrypted data into unreadable string format.
                return Convert.ToBase64String(resultArray, 0, resultArray.Length);
            }
            catch { }

            // Callers cannot tell a failure from an empty result, since both give "".
            return "";
        }

        /// <summary>
        /// DeCrypt a string.
        /// </summary>
        /// <param name="cypherString">The string to decrypt.</param>
        /// <param name="useHasing">If TRUE, it uses MD5 to hash the key ...</param>
        /// <returns>The decrypted string.</returns>
        /// <example> string sTest = Decrypt(cypherText, true);</example>
        public static string Decrypt(string cypherString, bool useHasing)
        {
            try
            {
                byte[] keyArray;
                // Text that is not Base64 throws FormatException, which is caught, and "" is
                // returned.
                byte[] toEncryptArray = Convert.FromBase64String(cypherString);

                if (useHasing)
                {
                    //if hashing was used get the hash code with regards to your key
                    MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
                    keyArray = hashmd5.ComputeHash(UTF8Encoding.UTF8.GetBytes(KEY));

                    //release any resource held by the MD5CryptoServiceProvider
                    hashmd5.Clear();
                }
                else
                {
                    //if hashing was not implemented get the byte code of the key
                    keyArray = UTF8Encoding.UTF8.GetBytes(KEY);
                }

                TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();

                //set the secret key for the tripleDES algorithm
                tdes.Key = keyArray;

                //mode of operation. there are other 4 modes. We choose ECB(Electronic code Book)
                tdes.Mode = CipherMode.ECB;

                //padding mode (if any extra byte added)
                tdes.Padding = PaddingMode.PKCS7;

                ICryptoTransform cTransform = tdes.CreateDecryptor();

                try
                {
                    // Wrong key or damaged data normally fails the PKCS7 padding check here, and
                    // the method then returns "".
                    byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);

                    //Release resources held by TripleDes Encryptor
                    tdes.Clear();

                    //return the Clear decrypted text
                    return UTF8Encoding.UTF8.GetString(resultArray, 0, resultArray.Length);
                }
                catch { }
            }
            catch { }

            return "";
        }

        /// <summary>
        /// Remove whitespace.
        /// </summary>
        /// <param name="input">The string to remove whitespace.</param>
        /// <returns>The string without whitespace.</returns>
        public static string RemoveWhitespace(string input)
        {
            // A null input throws. All Unicode whitespace is removed, including tabs and
            // non-breaking spaces.
            return new string(input.ToCharArray()
                .Where(c => !Char.IsWhiteSpace(c))
                .ToArray());
        }


        /// <summary>
        /// Opens the URL.
        /// </summary>
        /// <param name="url">The URL.</param>
        public static void OpenURL(String url)
        {
            // The string is handed to the shell, so a URL opens in the default handler for its
            // scheme.
            Process.Start(url);
        }


        /// <summary> 
        /// Decodes a base-64 encoded string from a string of characters. 
        /// </summary> 
        /// <param name="str">The string of characters containing the base-64 encoded string.</param> 
        /// <returns>The base-64 decoded characters.</returns> 
        public static string Base64_decode(string str)
        {
            // Invalid Base64 throws FormatException, which is not caught here.
            var decbuff = Convert.FromBase64String(str);
            return Encoding.UTF8.GetString(decbuff);
        }

        /// <summary>
        /// Generates the ID.
        /// </summary>
        /// <returns></returns>
        public static String GenerateID()
        {
            // Format "N" gives 32 hexadecimal digits with no hyphens or braces.
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Serializes the exception.
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <returns></returns>
        public static String SerializeException(Exception exception)
        {
            string exceptionLogText = "";
            if (exception == null)
            {
                return exceptionLogText;
            }

            exceptionLogText += String.Format("Type-FullName: [{0}]\r\n", exception.GetType().FullName);

            if (!String.IsNullOrEmpty(exception.Source))
            {
                exceptionLogText += String.Format("Source: [{0}]\r\n", exception.Source);
            }

            if (!String.IsNullOrEmpty(exception.Message))
            {
                exceptionLogText += String.Format("Message: [{0}]\r\n", exception.Message);
            }

            // Line where exception fired.
            if (!String.IsNullOrEmpty(exception.StackTrace))
            {
                try
                {
                    // File name and line come from debug symbols; without them they are null and
                    // 0. Only frame 0, the method where the exception was thrown, is reported.
                    StackTrace trace = new StackTrace(exception, true);
                    string filename = trace.GetFrame(0).GetFileName();
                    int linenum = trace.GetFrame(0).GetFileLineNumber();
                    string methodname = trace.GetFrame(0).GetMethod().Name;
                    exceptionLogText += String.Format("StackStrace: Error in [{0}] - Method name:[{1}] - Line:[{2}]", filename, methodname, linenum);
                }
                catch
                {
                    exceptionLogText += String.Format("StackStrace: exception fired when trying to log StackTrace ...");
                }

            }

            // Data info
            if (exception.Data.Count > 0)
            {
                exceptionLogText += String.Format("Data: [\r\n");
                try
                {
                    // Null data values are written as empty text. A failure while enumerating
                    // keeps the lines already added.
                    foreach (System.Collections.DictionaryEntry de in exception.Data)
                    {
                        String key = de.Key.ToString();
                        String val = de.Value == null ? "" : de.Value.ToString();
                        String l = String.Format("Key:[{0}] - Value:[{1}]", key, val);
                        exceptionLogText += String.Format("\t{0}\r\n", l);
                    }
                }
                catch
                {
                    exceptionLogText += String.Format("exception fired when trying to log data exception ...");
                }

                exceptionLogText += String.Format("]\r\n");
            }

            if (exception.InnerException != null)
            {
                exceptionLogText += String.Format("\tInnerException: [\r\n");
                // Inner exceptions are serialized recursively, each wrapped in its own bracket
                // pair, down to the innermost one.
                exceptionLogText += SerializeException(exception.InnerException);
                exceptionLogText += String.Format("\t]\r\n");
            }

            return exceptionLogText;
        }

        /// <summary>
        /// Is the extended search activate
        /// </summary> 
        /// <returns>True if extended search activated otherwise false.</returns>
        public static Boolean IsExtendedSearch()
        {
            int extendedSearchKeyValueForHKLM = 0;

            // From HKCU 
            String extendedSearchKeyValueStringForHKLM = ToolboxUtil.ReadHKCUKey(WINDOWS_RAINBOW_REGISTRY_PATH, "ExtendedSearch", "0");
            // The lookup order is HKCU, HKCU Wow6432Node, HKLM, then HKLM Wow6432Node. Missing or
            // "0" falls through, and the first other value wins. For example, "2" in HKCU stops
            // the search and yields false even if HKLM holds "1".
            if (extendedSearchKeyValueStringForHKLM.Equals("0", StringComparison.InvariantCultureIgnoreCase))
            {
                extendedSearchKeyValueStringForHKLM = ToolboxUtil.ReadHKCUKey(WINDOWS64_RAINBOW_REGISTRY_PATH, "ExtendedSearch", "0");
            }

            // From HKLM 
            if (extendedSearchKeyValueStringForHKLM.Equals("0", StringComparison.InvariantCultureIgnoreCase))
            {
                extendedSearchKeyValueStringForHKLM = ToolboxUtil.ReadHKLMKey(WINDOWS_RAINBOW_REGISTRY_PATH, "ExtendedSearch", "0");
            }
            if (extendedSearchKeyValueStringForHKLM.Equals("0", StringComparison.InvariantCultureIgnoreCase))
            {
                extendedSearchKeyValueStringForHKLM = ToolboxUtil.ReadHKLMKey(WINDOWS64_RAINBOW_REGISTRY_PATH, "ExtendedSearch", "0");
            }

            try
            {
                // Only a value parsing to exactly 1 enables the feature. Non-numeric text or
                // anything outside Int16 range becomes 0. "01" passes the "0" test above, stops
                // the search and parses to 1.
                extendedSearchKeyValueForHKLM = Int16.Parse(extendedSearchKeyValueStringForHKLM);
            }
            catch
            {
                extendedSearchKeyValueForHKLM = 0;
            }
            log.DebugFormat("ExtendedSearch = {0}", extendedSearchKeyValueForHKLM);
            return (extendedSearchKeyValueForHKLM == 1);

        }


        /// <summary>
        /// Is the feature search GAL activated
        /// </summary> 
        /// <returns>True if feature search GAL activated otherwise false.</returns>
        public static Boolean SearchGAL()
        {
            int searchGALKeyValueForHKLM = 0;

            // From HKCU 
            String searchGALKeyValueStringForHKLM = ToolboxUtil.ReadHKCUKey(WINDOWS_RAINBOW_REGISTRY_PATH, "SearchGAL", "0");
            // Same four-step fallback as IsExtendedSearch; only a final value of 1 returns true.
            if (searchGALKeyValueStringForHKLM.Equals("0", StringComparison.InvariantCultureIgnoreCase))
            {
                searchGALKeyValueStringForHKLM = ToolboxUtil.ReadHKCUKey(WINDOWS64_RAINBOW_REGISTRY_PATH, "SearchGAL", "0");
            }

            // From HKLM 
            if (searchGALKeyValueStringForHKLM.Equals("0", StringComparison.InvariantCultureIgnoreCase))
            {
                searchGALKeyValueStringForHKLM = ToolboxUtil.ReadHKLMKey(WINDOWS_RAINBOW_REGISTRY_PATH, "SearchGAL", "0");
            }
            if (searchGALKeyValueStringForHKLM.Equals("0", StringComparison.InvariantCultureIgnoreCase))
            {
                searchGALKeyValueStringForHKLM = ToolboxUtil.ReadHKLMKey(WINDOWS64_RAINBOW_REGISTRY_PATH, "SearchGAL", "0");
            }

            try
            {
                searchGALKeyValueForHKLM = Int16.Parse(searchGALKeyValueStringForHKLM);
            }
            catch
            {
                searchGALKeyValueForHKLM = 0;
            }
            log.DebugFormat("SearchGAL = {0}", searchGALKeyValueForHKLM);
            return (searchGALKeyValueForHKLM == 1);

        }


        /// <summary>
        /// Is the Log of personal info activated
        /// </summary> 
        /// <returns>True if PersonalInfoLog activated otherwise false.</returns>
        public static Boolean isPersonalInfoLog()
        {
            int PersonalInfoLogKeyValueForHKLM = 0;

            // From HKCU 
            String PersonalInfoLogKeyValueStringForHKLM = ToolboxUtil.ReadHKCUKey(WINDOWS_RAINBOW_REGISTRY_PATH, "PersonalInfoLog", "0");
            // Same four-step fallback as IsExtendedSearch; only a final value of 1 returns true.
            if (PersonalInfoLogKeyValueStringForHKLM.Equals("0", StringComparison.InvariantCultureIgnoreCase))
            {
                PersonalInfoLogKeyValueStringForHKLM = ToolboxUtil.ReadHKCUKey(WINDOWS64_RAINBOW_REGISTRY_PATH, "PersonalInfoLog", "0");
            }

            // From HKLM 
            if (PersonalInfoLogKeyValueStringForHKLM.Equals("0", StringComparison.InvariantCultureIgnoreCase))
            {
                PersonalInfoLogKeyValueStringForHKLM = ToolboxUtil.ReadHKLMKey(WINDOWS_RAINBOW_REGISTRY_PATH, "PersonalInfoLog", "0");
            }
            if (PersonalInfoLogKeyValueStringForHKLM.Equals("0", StringComparison.InvariantCultureIgnoreCase))
            {
                PersonalInfoLogKeyValueStringForHKLM = ToolboxUtil.ReadHKLMKey(WINDOWS64_RAINBOW_REGISTRY_PATH, "PersonalInfoLog", "0");
            }

            try
            {
                PersonalInfoLogKeyValueForHKLM = Int16.Parse(PersonalInfoLogKeyValueStringForHKLM);
            }
            catch
            {
                PersonalInfoLogKeyValueForHKLM = 0;
            }
            log.DebugFormat("PersonalInfoLog = {0}", PersonalInfoLogKeyValueForHKLM);
            return (PersonalInfoLogKeyValueForHKLM == 1);
        }

        public static String GetApplicationDataPath()
        {
            return System.IO.Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), @"Lormevan-Talrovio Enterprise\Rainbow");

        }

        /// <summary>
        /// Returns true if Rainbow is running
        /// </summary>  
        /// <returns>true if Rainbow is running otherwise false.</returns>
        public static bool RainbowIsRunning()
        {
            // GetProcessesByName takes the name without ".exe" and matches every process of that
            // name on the machine, in any session.
            if (Process.GetProcessesByName(RAINBOW_EXE_NAME).Length == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Try to start Rainbow
        /// </summary> 
        /// <returns>True if starting process succeeds.</returns>
        public static bool StartRainbow()
        {
            const string exeName = "Rainbow.exe";

            ProcessStartInfo cmdsi;
            // The exe name is appended without a separator, so the stored Path value must end with
            // a backslash or the file check fails and false is returned.
            if (ToolboxUtil.FileExists(ToolboxUtil.GetRainbowFolderPath() + exeName))
            {
                cmdsi = new ProcessStartInfo(ToolboxUtil.GetRainbowFolderPath() + exeName);
                // The working directory is set to the install folder so that relative paths used
                // by the started program resolve there.
                cmdsi.WorkingDirectory = ToolboxUtil.GetRainbowFolderPath();
            }
            else
            {
                return false;
            }

            log.DebugFormat("[StartRainbow] - Using exeName:{0}", exeName);

            try
            {

                Process.Start(cmdsi);

                return true;
            }
            catch (Exception e)
            {
                log.ErrorFormat("[StartRainbow] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(e));
            }
            return false;
        }

        /// <summary>
        /// Sets the information in rainbow HKCU.
        /// </summary>
        /// <param name="keyName">Name of the key.</param>
        /// <param name="keyValue">The key value.</param>
        /// <returns></returns>
        public static string SetInfoInRainbowHKCU(string keyName, string keyValue)
        {
            return SetHKCUKey(WINDOWS_RAINBOW_REGISTRY_PATH, keyName, keyValue);
        }

        /// <summary>
        /// Gets the information from rainbow HKCU.
        /// </summary>
        /// <param name="keyName">Name of the key.</param>
        /// <returns></returns>
        public static string GetInfoFromRainbowHKCU(string keyName)
        {
            return ReadHKCUKey(WINDOWS_RAINBOW_REGISTRY_PATH, keyName, "");
        }

        /// <summary>
        /// Gets the rainbow folder path from registry.
        /// </summary>
        /// <returns></returns>
        public static string GetRainbowFolderPath()
        {
            // Same HKCU-then-HKLM and plain-then-Wow6432Node order as the feature flags, but an
            // empty string means not found. Several reads may happen per call, and StartRainbow
            // calls this up to three times.
            string pathValue = ReadHKCUKey(WINDOWS_RAINBOW_REGISTRY_PATH, "Path", "");
            if (string.IsNullOrEmpty(pathValue))
            {
                pathValue = ReadHKCUKey(WINDOWS64_RAINBOW_REGISTRY_PATH, "Path", "");
            }
            if (string.IsNullOrEmpty(pathValue))
            {
                pathValue = ReadHKLMKey(WINDOWS_RAINBOW_REGISTRY_PATH, "Path", "");
            }
            if (string.IsNullOrEmpty(pathValue))
            {
                pathValue = ReadHKLMKey(WINDOWS64_RAINBOW_REGISTRY_PATH, "Path", "");
            }

            if (string.IsNullOrEmpty(pathValue))
            {
                log.Warn("[GetRainbowFolderPath] Rainbow path not found");
            }
            else
            {
                log.DebugFormat("[GetRainbowFolderPath] Rainbow path:{0}", pathValue);
            }

            return pathValue;
        }

        /// <summary>
        /// Gets the current account.
        /// </summary>
        /// <returns></returns>
        public static string GetCurrentAccount()
        {
            string account = string.Empty;
            try
            {
                WindowsIdentity currentAccount = WindowsIdentity.GetCurrent();
                if (currentAccount != null)
                {
                    account = currentAccount.Name;
                }
            }
            catch
            {

            }

            log.InfoFormat("[GetCurrentAccount] current account = [{0}]", account);

            return account;
        }

        /// <summary>
        /// Downloads the file following url and save it to selected filePath
        /// </summary>
        /// <returns>Boolean if download succeed</returns>
        public static bool DownloadFile(string url, string filePath, bool retry = true)
        {
            WebClient dwlClient = new WebClient();
            // The Windows logon credentials of the current user are sent to servers that ask for
            // authentication.
            dwlClient.UseDefaultCredentials = true;
            bool downloaded = false;
            try
            {
                dwlClient.DownloadFile(url, filePath);
                downloaded = true;
                log.DebugFormat("[DownloadFile] - file [{0}] has been downaloaded to [{1}]", url, filePath);

            }
            catch (Exception e)
            {
                log.ErrorFormat("[DownloadFile] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(e));
            }
            dwlClient.Dispose();

            // The recursive call passes retry=false, so a download is attempted at most twice.
            if (!downloaded & retry)
            {
                log.DebugFormat("[DownloadFile] - try to dwl again the file [{0}]", url);
                return DownloadFile(url, filePath, false);
            }

            return downloaded;

        }

        /// <summary>
        /// Checks if a file exists
        /// </summary>
        /// <returns>Boolean if file exists</returns>
        public static bool FileExists(string filePath)
        {
            return File.Exists(filePath);
        }

        /// <summary>
        /// Checks if a folder exists
        /// </summary>
        /// <returns>Boolean if folder exists</returns>
        public static bool FolderExists(string folderPath)
        {
            return Directory.Exists(folderPath);
        }

        /// <summary>
        /// Create a folder
        /// </summary>
        /// <returns>Boolean if Creation of folder succeed</returns>
        public static bool CreateFolder(string folderPath)
        {
            if (!FolderExists(folderPath))
            {
                try
                {
                    // CreateDirectory also creates any missing parent folders. A folder that
                    // already exists counts as success.
                    Directory.CreateDirectory(folderPath);
                }
                catch (Exception e)
                {
                    log.ErrorFormat("[CreateFolder] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(e));
                    return false;
                }

            }
            return true;
        }

        /// <summary>
        /// Delete a folder
        /// </summary>
        /// <returns>Boolean if Deletion of folder succeed</returns>
        public static bool DeleteFolder(string folderPath)
        {

            if (FolderExists(folderPath))
            {
                try
                {
                    // The delete is recursive, so all files and subfolders go too. A folder that
                    // does not exist counts as success.
                    Directory.Delete(folderPath, true);
                }
                catch (Exception e)
                {
                    log.ErrorFormat("[DeleteFolder] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(e));
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Copy a file
        /// </summary>
        /// <returns>Boolean if Copy of file succeed</returns>
        public static bool CopyFile(string src, string dst, bool overwrite = false)
        {
            try
            {
                // With overwrite false, an existing destination makes the copy fail and false is
                // returned.
                File.Copy(src, dst, overwrite);
            }
            catch (Exception e)
            {
                log.ErrorFormat("[CopyFile] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(e));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Delete a file
        /// </summary>
        /// <returns>Boolean if Deletion of file succeed</returns>
        public static bool DeleteFile(string filePath)
        {

            if (FileExists(filePath))
            {
                try
                {
                    // A file that does not exist counts as success.
                    File.Delete(filePath);
                }
                catch (Exception e)
                {
                    log.ErrorFormat("[DeleteFile] - Global try/catch:\r\n{0}", ToolboxUtil.SerializeException(e));
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Checks if the phone number is valid.
        /// </summary>
        /// <param name="phoneNumber">The phone number.</param>
        /// <param name="resultPhoneNumber">output, result from phoneNumber without special characters</param>
        /// <returns></returns>
        public static bool IsValidPhoneNumber(string phoneNumber, ref string resultPhoneNumber)
        {
            // resultPhoneNumber is only assigned once the first-character test passes, so on an
            // early false the caller's value is left as it was.
            if (String.IsNullOrEmpty(phoneNumber))
            {
                return false;
            }

            char startChar = phoneNumber[0];

            // Check if the number starts with a number, #, * or + or (
            if (!IsNonSeparator(startChar) && startChar != '(')
            {
                return false;
            }

            // Extract all separators
            resultPhoneNumber = StripSeparators(phoneNumber);
            // The pattern comes from user options. Ignoring case lets a pattern written with 'n'
            // match the kept wildcard 'N'.
            return Regex.IsMatch(resultPhoneNumber, ThisAddIn.userOptions.PhoneNumberRule, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Test if the caracter is a dialable character
        /// </summary> 
        /// <returns>True if it is a dialable character, false otherwise.</returns>
        private static Boolean IsNonSeparator(char c)
        {
            // Only uppercase 'N' counts as the wildcard, so a lowercase 'n' is stripped. Pause ','
            // and wait ';' are kept as dialing characters.
            return (((c >= '0') && (c <= '9')) || (c == '*') || (c == '#') || (c == '+') || (c == WILD) || (c == WAIT) || (c == PAUSE));
        }

        /// <summary>
        /// Extract all separators in a phone number
        /// </summary> 
        /// <returns>The new phone number without separators.</returns>
        private static String StripSeparators(String phoneNumber)
        {
            // Null passes through as null. Every character that is not dialable, including spaces,
            // dashes, dots and brackets, is dropped.
            if (phoneNumber == null)
            {
                return null;
            }

            int len = phoneNumber.Length;
            StringBuilder ret = new StringBuilder(len);

            for (int i = 0; i < len; i++)
            {
                char c = phoneNumber[i];
                if (IsNonSeparator(c))
                {
                    ret.Append(c);
                }
            }
            return ret.ToString();
        }
    }

    public partial class ButtonsEnvironment
    {
        private ThisAddIn.PhonesAndUserContext phonesAndUserContext;
        public Boolean CallButtonsOnly { get; set; }
        public String CallSubMenuName { get; set; }
        public String CallSubMenu2Name { get; set; }
        public int NbSelected { get; set; }
        public Boolean CalendarView { get; set; }
        public ThisAddIn.PhonesAndUserContext PhonesAndUserContext { get { return phonesAndUserContext; } set { phonesAndUserContext = value; } }

        public ButtonsEnvironment()
        {
            // CalendarView is not set here and keeps its default of false.
            NbSelected = 0;
            CallSubMenuName = "";
            CallSubMenu2Name = "";
            CallButtonsOnly = false;
            phonesAndUserContext = new ThisAddIn.PhonesAndUserContext();
        }
    }




    public class ButtonsRestriction
    {
        private static readonly ILog log = log4net.LogManager.GetLogger(typeof(ButtonsRestriction));

        private bool[] buttonsStatus = null;

        public ButtonsRestriction(String s)
        {
            Init(s);
        }


        public void Init(String s)
        {
            // Every button starts available, and calling Init again throws away any earlier
            // restriction.
            int numButtons = Enum.GetValues(typeof(ButtonName)).Length;
            buttonsStatus = new bool[numButtons];
            for (ushort i = 0; i < numButtons; i++)
            {
                buttonsStatus[i] = true;
            }

            if (string.IsNullOrEmpty(s))
            {
                log.Debug("[Init] - There is no restriction");
                return;
            }

            string[] availabilities = s.Split(';');
            // Fewer entries than ButtonName values lifts every restriction rather than applying a
            // partial one. For example, "1;0" with three buttons leaves all three available, while
            // extra entries past the enum count are ignored.
            if (availabilities.Length < numButtons)
            {
                log.WarnFormat("[Init]  - Impossible to restrict buttons usage since info provided is not enough: Nb Elements provided=[{0}] - Nb Elements need=[{1}] - Info set:[{2}]", availabilities.Length, numButtons, s);
                return;
            }

            for (ushort i = 0; i < numButtons; i++)
            {
                // Only the exact text "1" enables a button, so "0", "", " 1" or "true" all disable
                // it. For example, "1;0;1" with three buttons disables only the second.
                buttonsStatus[i] = availabilities[i].Equals("1");
            }

            if (log.IsDebugEnabled)
            {
                log.DebugFormat("[Init]  - List buttons availabilities - based on this info:[{0}]", s);
                foreach (ButtonName name in Enum.GetValues(typeof(ButtonName)).Cast<ButtonName>())
                {
                    log.DebugFormat("[Init] {0} - available:{1}", name.ToString(), buttonsStatus[(int)name]);

                }
            }

        }


        public Boolean IsAvailable(ButtonName name)
        {
            if (buttonsStatus == null)
            {
                return true;
            }

            // The flags are indexed by the enum's integer value, so ButtonName values must run
            // 0..n-1 with no gaps; otherwise this throws IndexOutOfRangeException.
            return buttonsStatus[(int)name];

        }
    }
}
