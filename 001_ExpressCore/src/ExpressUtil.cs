/*
 * Static helpers for the host application: OS detection and install root, machine-bound
 * activation, a four-letter check code over numeric IDs, a TCP request to a local gateway service,
 * view-file lookup, and password salting and hashing. Activate or ManualActivate store a base64
 * string in config under a key built from the machine name, and MaxSensors later reads that same
 * entry and parses the limit from it, so MaxSensors returns 0 until one of them has succeeded.
 * IsLocalGatewayActive joins several helpers: it sends "getstatus" over the socket and, for a
 * reported gateway ID, computes its check code and fetches details remotely when the gateway isn't
 * stored locally. Config-backed flags are reread from ConfigData on every access.
 */
using RedefineImpossible;

using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using BaseApplication;
using Newtonsoft.Json;
using Express_Core.Models;
using Express_Core.Models.CustomModels;

namespace Express_Core
{
    public static class ExpressUtil
    {
        #region Is OS Type
        /// <summary>
        /// Determines if the OS is Windows or not. 
        /// <returns>Boolean (true or false).</returns>
        /// </summary>
        public static bool IsWindows()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        }

        /// <summary>
        /// Determines if the OS is Mac or not. 
        /// <returns>Boolean (true or false).</returns>
        /// </summary>
        public static bool IsMacOS()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
        }

        /// <summary>
        /// Determines if the OS is Linux or not. 
        /// <returns>Boolean (true or false).</returns>
        /// </summary>
        public static bool IsLinux()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
        }
        #endregion Is OS Type

        /// <summary>
        /// Caches the computed root; only an empty or null value triggers recomputation, so on
        /// macOS, where neither branch assigns it, every read repeats the checks and the console
        /// line.
        /// </summary>
        private static string _rootPath { get; set; }

        public static string RootPath
        {
            get
            {
                if (string.IsNullOrEmpty(_rootPath))
                {
                    if (IsWindows())
                    {
                        var assembly = Assembly.GetExecutingAssembly();
                        _rootPath = assembly.CodeBase.Replace("file:///", "").Replace(assembly.GetName().Name + ".dll", "").Replace(assembly.GetName().Name + ".exe", "");
                    }
                    else if (IsLinux())
                    {
                        Console.WriteLine(Directory.GetCurrentDirectory());
                        var assembly = Assembly.GetExecutingAssembly();
                        _rootPath = assembly.CodeBase.Replace("file://", "").Replace(assembly.GetName().Name + ".dll", "").Replace(assembly.GetName().Name + ".exe", "");
                    }
                    Console.WriteLine("Root Path set to : " + _rootPath);
                }
                return _rootPath;
            }
        }

        public static int MaxSensors()
        {
            try
            {
                // The config key is the base64 of the machine name with its '=' padding trimmed,
                // the same form Activate and ManualActivate use when storing.
                var key = Convert.ToBase64String(Encoding.UTF8.GetBytes(Environment.MachineName));
                var keyRef = ConfigData.FindValue(key.TrimEnd('='));

                // The stored value is base64; once decoded, the limit is the second '_' part of
                // the first '|' segment, so "X_25|Y" yields 25.
                string r = Encoding.UTF8.GetString(Convert.FromBase64String(keyRef));
                var rArray = r.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                if (rArray == null || rArray.Length < 1)
                    return 0;

                var rProps = rArray[0].Split(new char[] { '_' }, StringSplitOptions.RemoveEmptyEntries);

                // A segment without a second '_' part throws here; the catch turns that, a missing
                // entry or bad base64 into 0.
                return rProps[1].ToInt();
            }
            catch (Exception ex)
            {
                // Logging is opt-in through config, so an unactivated machine can call this
                // repeatedly without filling the log.
                if (LogActivationKeyFailureAsException)
                {
                    ex.Log("ExpressUtil.MaxSensors");
                }
                return 0;
            }
        }

        public static bool Activate(string activationKey)
        {
            try
            {
                // The request key is the base64 of "activationKey|machineName", binding the reply
                // to this machine.
                var key = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{activationKey}|{Environment.MachineName}"));
                var url = $"https://www.vendor.example/xml/RetreiveActivationKey?key={key}";
                var doc = XDocument.Load(url);
                // Single throws if the reply has no Result element or more than one; the outer
                // catch then returns false.
                var r = doc.Descendants("Result").Single().Value;

                // The reply is parsed exactly as MaxSensors parses the stored value, so a reply
                // accepted here yields the same limit later.
                string result = Encoding.UTF8.GetString(Convert.FromBase64String(r));
                var resultArray = result.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                int resultMaxVal = 0;
                if (resultArray != null && resultArray.Length >= 1)
                {
                    var resultProps = resultArray[0].Split(new char[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
                    resultMaxVal = resultProps[1].ToInt();
                }

                // A parsed limit of 0 counts as failure even when the reply decoded.
                if (r.Equals("Activation Failed") || resultMaxVal == 0)
                {
                    var message = "Activate key failed at " + DateTime.UtcNow.ToStringSafe();
                    Console.WriteLine(message);
                    (new Exception(message)).Log();
                    return false;
                }
                else
                {
                    var machineKey = Convert.ToBase64String(Encoding.UTF8.GetBytes(Environment.MachineName));
                    // The raw base64 reply is stored, not the decoded text, because MaxSensors
                    // decodes it itself.
                    ConfigData.SetAppSettings(machineKey.TrimEnd('='), r);
                    ConfigData.SetAppSettings("ActivationKey", activationKey);
                    Console.WriteLine("Activation key verified successfully");
                    return true;
                }


            }
            catch (Exception)
            {
                // Any error, including network, XML or base64 failures, is logged and reported as
                // false.
                var message = "Activate key failed at " + DateTime.UtcNow.ToStringSafe();
                (new Exception(message)).Log();
                return false;
            }
        }

        public static bool ManualActivate(string manualKey, string activationKey)
        {
            try
            {
                // Both arguments are base64 of '|'-separated text: the manual key's first field
                // must contain "Express_" and the activation key must have the shape
                // "key|machineName" with the name matching this machine.
                var manual = Encoding.UTF8.GetString(Convert.FromBase64String(manualKey)).Split('|');
                var activation = Encoding.UTF8.GetString(Convert.FromBase64String(activationKey)).Split('|');
                var m1 = manual[0];
                var a2 = activation[1];
                if (m1.Contains("Express_") && a2 == Environment.MachineName)
                {
                    var machineKey = Convert.ToBase64String(Encoding.UTF8.GetBytes(Environment.MachineName));
                    // The manual key goes into the same slot MaxSensors reads, so its first field
                    // must follow the "text_number" form to give a nonzero limit.
                    ConfigData.SetAppSettings(machineKey.TrimEnd('='), manualKey);
                    // Only the first field of the decoded activation key is saved, matching what
                    // Activate saves from its plain argument.
                    ConfigData.SetAppSettings("ActivationKey", activation[0]);
                    Console.WriteLine("Manual key verified successfully");
                    return true;
                }
                else
                {
                    var message = "Activate key failed at " + DateTime.UtcNow.ToStringSafe();
                    Console.WriteLine(message);
                    (new Exception(message)).Log();
                    return false;

                }
            }
            catch
            {
                // Bad base64 or too few fields land here and return false without logging.
                return false;
            }
        }


        /// <summary>
        /// Writes digits from least significant upward into the end of a 32-slot buffer, then
        /// copies the used tail; with A–Z, 27 gives 27%26=1 'B', then 1 'B', so "BB", and 0 gives
        /// "A" because the loop runs at least once.
        /// </summary>
        private static string IntToBase(long value, char[] baseChars)
        {
            int i = 32;
            char[] buffer = new char[i];
            // Only called here with 26 letters, where any long needs at most 14 digits, well
            // inside the buffer.
            int targetBase = baseChars.Length;
            do
            {
                buffer[--i] = baseChars[value % targetBase];
                value = value / targetBase;
            }
            while (value > 0);
            char[] result = new char[32 - i];
            Array.Copy(buffer, i, result, 0, 32 - i);

            return new string(result);
        }

        /// <summary>
        /// Reverses the decimal digits, writes the result in base 26 with A–Z, and keeps four
        /// letters: 1234 reverses to 4321 = 6·676 + 10·26 + 5, giving "GKF", padded to "AGKF".
        /// </summary>
        public static string CheckDigit(long input)
        {
            long reversed = 0;
            long remaining = input;
            try
            {
                // Trailing zeros are lost in the reversal, so 1200 and 12 both reverse to 21 and
                // share a code; 0 gives "AAAA".
                while (remaining != 0)
                {
                    reversed = reversed * 10 + remaining % 10;
                    remaining /= 10;
                }

                char[] digits = new char[] { 'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'I', 'J',
                                       'K', 'L', 'M', 'N', 'O', 'P', 'Q', 'R', 'S', 'T',
                                       'U', 'V', 'W', 'X', 'Y', 'Z'};

                string val = IntToBase(reversed, digits);
                val = val.PadLeft(4, 'A');
                // For values needing more than four letters only the lowest-order four are kept.
                return val.Substring(val.Length - 4);
            }
            catch (Exception ex)
            {
                // A negative input reverses to a negative number, which makes IntToBase index out
                // of range; the error is logged and rethrown with the input in the message.
                string message = $"Error while checking the Sensor or Gateway Code ({input}): {ex.Message}";
                ex.Log(message);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Accepts the exact four-letter code or a longer code whose text after the first two
        /// characters matches it, the six-character form ReverseCheckDigit also reads.
        /// </summary>
        public static bool ValidateCheckDigit(long input, string checkDigit)
        {
            try
            {
                if (string.IsNullOrEmpty(checkDigit))
                    return false;

                var expected = CheckDigit(input);
                if (expected == checkDigit)
                    return true;

                if (checkDigit.Length < 3)
                    return false;

                return expected == checkDigit.Substring(2, checkDigit.Length - 2);
            }
            catch
            {
                // Errors from CheckDigit, such as for negative input, become false.
                return false;
            }
        }

        /// <summary>
        /// Reads the last four letters as a base-26 number and reverses its decimal digits, undoing
        /// CheckDigit: "AGKF" gives 6·676 + 10·26 + 5 = 4321, reversed to 1234. Only inputs with no
        /// trailing zeros whose reversal fits four letters come back unchanged.
        /// </summary>
        public static int ReverseCheckDigit(string input)
        {
            if (input.Length != 6 && input.Length != 4)
                return 0;

            var characters = input.ToCharArray();

            var listChar = new char[] { 'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'I', 'J',
                                   'K', 'L', 'M', 'N', 'O', 'P', 'Q', 'R', 'S', 'T',
                                   'U', 'V', 'W', 'X', 'Y', 'Z'};
            var numberBase = listChar.Length;

            int firstDigit = 0;
            int secondDigit = 0;
            int thirdDigit = 0;
            int fourthDigit = 0;

            // A six-character code carries a two-character prefix: the check digit is its last four.
            int start = input.Length - 4;
            // Each position is matched against every letter; a character outside A–Z leaves its
            // digit at 0, reading as 'A'.
            for (int j = (numberBase - 1); j >= 0; j--)
            {
                if (characters[start] == listChar[j])
                    firstDigit = j;
                if (characters[start + 1] == listChar[j])
                    secondDigit = j;
                if (characters[start + 2] == listChar[j])
                    thirdDigit = j;
                if (characters[start + 3] == listChar[j])
                    fourthDigit = j;
            }

            var n = fourthDigit + (thirdDigit * numberBase) + (secondDigit * Math.Pow(numberBase, 2)) + (firstDigit * Math.Pow(numberBase, 3));
            int remaining = n.ToInt();
            int reversed = 0;
            while (remaining != 0)
            {
                reversed = reversed * 10 + remaining % 10;
                remaining /= 10;
            }

            return reversed;
        }

        /// <summary>
        /// Encryption is on unless the setting is "false" in any letter case; a missing setting
        /// defaults to "True".
        /// </summary>
        public static bool UseEncryption()
        {
            string check = ConfigData.AppSettings("UseEncryption", "True");
            if (check.ToLower() == "false")
                return false;
            else
                return true;
        }

        public static string[] PartialViewLocations
        {
            get
            {
                // A new array is built on each read; {0} is the view name and {1} the controller
                // name.
                return new string[]
                {
                    "/Views/{1}/{0}.cshtml",
                    "/Views/Shared/{0}.cshtml",
                };
            }
        }



        public static bool IsLocalUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }

            // Accepts "/" and "/path" but rejects "//host" and "/\host", and also accepts
            // "~/path"; "" or null gives false.
            return ((url[0] == '/' && (url.Length == 1 || (url[1] != '/' && url[1] != '\\'))) ||
                    (url.Length > 1 &&
                     url[0] == '~' && url[1] == '/'));
        }

        public static bool DoesFileExists(string webRoot, string virtualPath)
        {
            try
            {
                // The parts are joined as plain text with no separator added, so webRoot and
                // virtualPath must meet at exactly one slash.
                var path = webRoot + virtualPath;
                return File.Exists(path);
            }
            catch (Exception ex)
            {
                ex.Log("ExpressUtil.DoesFileExist Failed: Message: ");
                return false;
            }
        }

        public static bool CheckPartialViewExists(string rootPath, string name, string controllerName)
        {
            for (var i = 0; i < PartialViewLocations.Length; i++)
            {
                // With name "Index" and controller "Home" the first location becomes
                // "/Views/Home/Index.cshtml"; the first location that exists returns true.
                var location = string.Format(CultureInfo.InvariantCulture, PartialViewLocations[i], name, controllerName);
                if (DoesFileExists(rootPath, location))
                {
                    return true;
                }
            }
            return false;
        }

        public static string SendSocketMessage(string downMessage)
        {
            // The port comes from config when it parses above 0, else 3005; the address falls back
            // to loopback when the setting isn't a valid IP.
            int port = ConfigData.AppSettings("localGatewayPort").ToInt() > 0 ? ConfigData.AppSettings("localGatewayPort").ToInt() : 3005;

            string ipEndpoint = ConfigData.AppSettings("ipEndpoint").IsIPAddress() ? ConfigData.AppSettings("ipEndpoint") : "127.0.0.1";

            var endPoint = new IPEndPoint(IPAddress.Parse(ipEndpoint), port);
            // Only one read is taken, so the reply is whatever arrived in the first nonempty read,
            // at most 65536 bytes.
            byte[] bytes = new byte[65536];
            int cdata = 0;

            int maxAttempts = 30;
            using (var mTcpClient = new TcpClient())
            {
                try
                {
                    mTcpClient.Connect(endPoint);
                }
                catch (Exception ex)
                {
                    if (ExpressUtil.LogFailedSocketMessageAsException)
                    {
                        ex.Log("SendSocketMessage Failed Message: ");
                    }
                    return "Failed: Connect Failed";
                }

                using (NetworkStream stream = mTcpClient.GetStream())
                {
                    byte[] up = Encoding.ASCII.GetBytes(downMessage);

                    stream.Write(up, 0, up.Length);
                    stream.Flush();
                    // Polls once a second for up to 30 tries, about 30 seconds before giving up; a
                    // read error stops polling with no data.
                    while (maxAttempts > 0)
                    {
                        cdata = 0;
                        try
                        {
                            if (stream.DataAvailable)
                                cdata = stream.Read(bytes, 0, 65536);
                        }
                        catch { break; }

                        if (cdata > 0)
                        {
                            break;
                        }
                        else
                        {
                            maxAttempts--;
                            Thread.Sleep(1000);
                        }
                    }
                    mTcpClient.Close();

                }
            }



            // Replies are ASCII; failures are reported as strings starting with "Failed:", which
            // IsLocalGatewayActive tests for.
            if (cdata > 0)
            {
                byte[] reply = new byte[cdata];
                Array.Copy(bytes, reply, cdata);
                var result = Encoding.ASCII.GetString(reply);
                return result;
            }
            else
                return "Failed: Timeout ";
        }

        public static Gateway LookUpGateway(Gateway gateway, long id, string code)
        {
            var url = $"https://portal.vendor.example/xml/LookUpGateway?GatewayID={id}&checkDigit={code}";

            // Network or XML errors from the load propagate, as this method has no catch.
            var doc = XDocument.Load(url);
            var nodecheck = doc.Descendants("APILookUpGateway").FirstOrDefault();
            // No APILookUpGateway element means the gateway is unknown and null is returned.
            if (nodecheck == null)
                return null;

            // Built from the first matching element's attributes; a missing attribute throws
            // rather than leaving a property empty.
            gateway = doc.Descendants("APILookUpGateway").Select(g =>
                               new Gateway
                               {
                                   GatewayID = id,
                                   Name = g.Attribute("GatewayName").Value,
                                   RadioBand = g.Attribute("RadioBand").Value,
                                   APNFirmwareVersion = g.Attribute("APNFirmwareVersion").Value,
                                   GatewayFirmwareVersion = g.Attribute("GatewayFirmwareVersion").Value,
                                   GatewayType = (eGatewayType)g.Attribute("GatewayTypeID").Value.ToLong(),
                                   MacAddress = g.Attribute("MacAddress").Value,
                                   SensorID = g.Attribute("SensorID").Value.ToLong(),
                                   GenerationType = g.Attribute("GenerationType").Value
                               }).FirstOrDefault();
            return gateway;

        }


        public static bool IsLocalGatewayActive()
        {
            try
            {
                // A "Failed:" reply means the service could not be reached or gave no answer in
                // time.
                var socketResult = SendSocketMessage("getstatus");
                if (socketResult.StartsWith("Failed:"))
                    return false;

                // Any reply containing the text "LocalGateway" counts as active straight away,
                // before any parsing.
                if (socketResult.Contains("LocalGateway"))
                {
                    return true;
                }

                var joData = new LocalGatewayActiveModel();
                joData = JsonConvert.DeserializeObject<LocalGatewayActiveModel>(socketResult);
                long gatewayid = 0;

                gatewayid = joData.LocalGateway;
                if (gatewayid > 0)
                {
                    // A positive ID is saved to config, then the gateway is loaded locally or, if
                    // unknown, fetched remotely using its computed check code.
                    ConfigData.SetAppSettings("LocalGatewayID", gatewayid.ToString());
                    // look it up
                    var gateway = Gateway.Load(gatewayid);
                    if (gateway == null)
                    {
                        var checkdigit = CheckDigit(gatewayid);
                        gateway = ExpressUtil.LookUpGateway(gateway, gatewayid, checkdigit);
                        // Only a gateway found remotely is inserted; true is returned even when
                        // the remote lookup finds nothing.
                        if (gateway != null)
                            gateway.ForceInsert();
                    }
                    return true;

                }


            }
            catch (Exception ex)
            {
                // JSON, lookup or database errors are logged and the result is false.
                ex.Log("IsLocalGatewayActive Failed | Message: ");
            }
            return false;
        }

        public static bool LogFailedSocketMessageAsException
        {
            get
            {
                // Read from config on every access with default "False", so changes take effect
                // without restart.
                var check = ConfigData.AppSettings("LogFailedSocketMessageAsException", "False").ToBool();
                return check;
            }
        }

        public static bool LogActivationKeyFailureAsException
        {
            get
            {
                var check = ConfigData.AppSettings("LogActivationKeyFailureAsException", "False").ToBool();
                return check;
            }
        }

        #region Password GEn

        public static byte[] GenerateSalt()
        {
            // 24 random bytes from a cryptographic generator, the same length GenerateHash
            // outputs.
            byte[] saltBytes = new byte[24];
            using (var provider = new RNGCryptoServiceProvider())
            {
                provider.GetBytes(saltBytes);
            }
            return saltBytes;
        }

        public static byte[] GenerateHash(string password, byte[] salt, int iterations)
        {
            // The password is encoded as ASCII, so any non-ASCII character becomes '?' before
            // hashing.
            byte[] bytes = Encoding.ASCII.GetBytes(password);
            // PBKDF2 via Rfc2898DeriveBytes; the same salt and iteration count must be reused to
            // reproduce a stored hash.
            using (var rfcPasswordHash = new Rfc2898DeriveBytes(bytes, salt, iterations))
            {
                return rfcPasswordHash.GetBytes(24);
            }

        }

        public static bool ValidateSecurePassword(int id, string password)
        {
            try
            {
                var profile = UserProfile.Load(id);

                // The profile's stored salt and work factor reproduce the hash, which is compared
                // byte by byte with the stored salted password.
                byte[] newHash = GenerateHash(password, profile.Salt, profile.WorkFactor);

                if (StructuralComparisons.StructuralEqualityComparer.Equals(newHash, profile.SaltedPassword))
                {
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                // Any exception, such as from loading the profile or a missing salt, gives false.
                return false;
            }

        }

        public static string CreateKeyValue(int length)
        {
            // 62 characters: letters in both cases and the ten digits.
            const string valid = "abcdefghijklmnopqrstuvwxyABCDEFGHIJKLMNOPQRSTUVWXYZz0123456789";
            StringBuilder res = new StringBuilder();
            for (int i = 0; i < length; i++)
            {
                // Each character is drawn uniformly with a cryptographic generator; a length of 0
                // or less returns an empty string.
                char ch = valid[RandomNumberGenerator.GetInt32(0, valid.Length)];
                res.Append(ch);
            }
            return res.ToString();
        }

        #endregion
    }
}
