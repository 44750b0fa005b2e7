/*
 * Runs an assignment executable from an XOR-encrypted JSON parameters file whose path comes in as
 * the only argument, and returns a numeric exit code. Main decrypts and parses the file, checks
 * that the executable path exists, builds a command line with BuildTeamViewerArguments and
 * QuoteArgument, logs it through RedactSensitiveArguments, and then starts the process hidden and
 * waits for it. Logging is optional: the shouldLog flag guards every Logger call, so a logger that
 * fails to open never stops the run. After the argument check, the parameters file is deleted on
 * every path out of Main.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Connect.Utils;

namespace TeamViewerAssigner
{
    class Program
    {
        static int Main(string[] args)
        {
            // Initialize logging
            Logger logger = null;
            // Set to true only after Open succeeds. If Open throws, logger can be non-null while
            // this stays false, so every later Log call checks this flag and not the logger.
            bool shouldLog = false;
            
            try
            {
                // Initialize logging to Windows temp directory
                string tempPath = System.IO.Path.GetTempPath();
                // The timestamp is formatted to the second, so two runs started in the same second
                // produce the same log file name.
                string logFileName = string.Format("OblerelConnect_{0:yyyyMMddHHmmss}_TeamViewerAssigner.log", DateTime.Now);
                string logPath = System.IO.Path.Combine(tempPath, logFileName);
                
                logger = new Logger();
                logger.Open(logPath);
                shouldLog = true;
                
                logger.Log("TeamViewerAssigner started, log file: " + logPath);
            }
            catch
            {
                // If logging fails, continue without logging (don't break the application)
            }
            
            // This return comes before the try/finally, so no parameters file is deleted and the
            // logger is not disposed on this path.
            if (args.Length == 0)
            {
                string usage = "Usage: TeamViewerAssigner.exe <parameters_file_path>";
                Console.WriteLine(usage);
                if (shouldLog) logger.Log("ERROR: " + usage);
                return 1;
            }

            string parametersFile = args[0];
            
            try
            {
                if (shouldLog) logger.Log("Processing parameters file: " + parametersFile);

                // Read encrypted parameters file
                if (!File.Exists(parametersFile))
                {
                    string error = "Parameters file not found: " + parametersFile;
                    Console.WriteLine(error);
                    if (shouldLog) logger.Log("ERROR: " + error);
                    return 1;
                }

                // Decrypt parameters
                byte[] encryptedData = File.ReadAllBytes(parametersFile);
                // The whole file is decrypted before decoding as UTF-8. A wrong key yields garbage
                // text, which fails in Deserialize and returns 3.
                byte[] decryptedData = XorDecrypt(encryptedData);
                string jsonData = Encoding.UTF8.GetString(decryptedData);
                
                // Parse JSON parameters
                var serializer = new JavaScriptSerializer();
                Dictionary<string, object> parameters;
                
                try
                {
                    // A JSON literal null deserializes to a null dictionary. The next check
                    // catches that and returns 3 instead of throwing.
                    parameters = serializer.Deserialize<Dictionary<string, object>>(jsonData);
                    if (shouldLog) logger.Log("Parameters successfully decrypted and parsed");
                }
                catch (Exception ex)
                {
                    string error = "Invalid JSON parameters format: " + ex.Message;
                    Console.WriteLine(error);
                    if (shouldLog) logger.Log("ERROR: " + error);
                    return 3; // Invalid configuration
                }

                // Validate required parameters
                if (parameters == null || !parameters.ContainsKey("teamViewerPath"))
                {
                    string error = "Missing required parameter: teamViewerPath";
                    Console.WriteLine(error);
                    if (shouldLog) logger.Log("ERROR: " + error);
                    return 3;
                }

                // A JSON null value here makes ToString throw a NullReferenceException. The outer
                // catch turns that into exit code 1.
                string teamViewerPath = parameters["teamViewerPath"].ToString();
                
                // Validate TeamViewer path
                if (!File.Exists(teamViewerPath))
                {
                    string error = "TeamViewer not found at: " + teamViewerPath;
                    Console.WriteLine(error);
                    if (shouldLog) logger.Log("ERROR: " + error);
                    return 4; // TeamViewer not found
                }

                if (shouldLog) logger.Log("TeamViewer path validated: " + teamViewerPath);

                // Build TeamViewer assignment arguments
                string arguments = BuildTeamViewerArguments(parameters);
                // BuildTeamViewerArguments returns null when apiToken is missing or any value
                // fails to convert, and both cases map to configuration error 3.
                if (string.IsNullOrEmpty(arguments))
                {
                    string error = "Failed to build TeamViewer arguments";
                    Console.WriteLine(error);
                    if (shouldLog) logger.Log("ERROR: " + error);
                    return 3;
                }

                // Log the command; sensitive arguments are always redacted
                if (shouldLog)
                {
                    // Check for debug flag file
                    string debugFlagPath = @"C:\Program Files (x86)\TeamViewer\debug";
                    // The flag file changes only the log prefix. Both branches log the same
                    // redacted arguments.
                    if (File.Exists(debugFlagPath))
                    {
                        // DEBUG MODE: Log full command with redacted sensitive arguments
                        logger.Log($"[DEBUG MODE] Full TeamViewer command: {teamViewerPath} {RedactSensitiveArguments(arguments)}");
                    }
                    else
                    {
                        // PRODUCTION MODE: Log process start with redacted sensitive arguments
                        logger.Log($"TeamViewer command (redacted): {teamViewerPath} {RedactSensitiveArguments(arguments)}");
                    }
                }

                // Execute TeamViewer assignment with hidden window (no console pop-up)
                ProcessStartInfo processInfo = new ProcessStartInfo
                {
                    FileName = teamViewerPath,
                    Arguments = arguments,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden // Hide TeamViewer window during assignment
                };

                if (shouldLog) logger.Log("Starting TeamViewer assignment process...");

                // UseShellExecute is false above, which CreateNoWindow needs in order to take
                // effect.
                using (Process process = Process.Start(processInfo))
                {
                    if (process == null)
                    {
                        string error = "Failed to start TeamViewer process";
                        Console.WriteLine(error);
                        if (shouldLog) logger.Log("ERROR: " + error);
                        return 5;
                    }

                    if (shouldLog) logger.Log($"TeamViewer process started with PID: {process.Id}");

                    // Wait for completion with timeout
                    if (!process.WaitForExit(120000)) // 2 minute timeout
                    {
                        // Kill is wrapped because the process can exit between the timed-out wait
                        // and this call, and Kill then throws.
                        try
                        {
                            process.Kill();
                        }
                        catch
                        {
                            // Process may have already exited
                        }
                        string error = "TeamViewer assignment timed out";
                        Console.WriteLine(error);
                        if (shouldLog) logger.Log("ERROR: " + error);
                        return 6;
                    }

                    int exitCode = process.ExitCode;
                    
                    if (shouldLog)
                    {
                        if (exitCode == 0)
                        {
                            logger.Log($"TeamViewer assignment completed successfully (exit code: {exitCode})");
                        }
                        else
                        {
                            logger.Log($"TeamViewer assignment completed with non-zero exit code: {exitCode}");
                        }
                    }
                    
                    // The child's exit code is returned unchanged. A child that exits with 0 makes
                    // this program exit with 0.
                    return exitCode;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                if (shouldLog)
                {
                    logger.Log("EXCEPTION: " + ex.Message);
                    logger.Log($"Exception type: {ex.GetType()}");
                    logger.Log("Stack trace: " + ex.StackTrace);
                }
                return 1;
            }
            finally
            {
                // Clean up the parameters file
                try
                {
                    // The finally runs after every return inside the try, including success and
                    // timeout, so the decrypted parameters never stay on disk once Main has read
                    // them.
                    if (File.Exists(parametersFile))
                    {
                        File.Delete(parametersFile);
                        if (shouldLog) logger.Log("Cleaned up parameters file: " + parametersFile);
                    }
                }
                catch
                {
                    // Ignore cleanup errors
                }
                
                if (shouldLog)
                {
                    logger.Log("TeamViewerAssigner execution completed");
                    // Dispose runs only when Open succeeded, and it comes after the last Log call.
                    logger.Dispose();
                }
            }
        }
        
        /// <summary>
        /// Redacts sensitive information from command arguments for logging
        /// </summary>
        static string RedactSensitiveArguments(string arguments)
        {
            // Returns the input unchanged when it is null or empty, so the callers' string
            // interpolation still works.
            if (string.IsNullOrEmpty(arguments))
                return arguments;
                
            // Redact API tokens
            string redacted = System.Text.RegularExpressions.Regex.Replace(arguments, @"--api-token\s+\S+", "--api-token [REDACTED_TOKEN]");
            
            // Redact proxy credentials
            redacted = System.Text.RegularExpressions.Regex.Replace(redacted, @"(--proxy-user\s+)(""(?:\\""|[^""])*""|\S+)", "$1[REDACTED_USER]");
            // The match stops at whitespace or a hyphen. For "--proxy-pw-base64 QUJD" the result
            // is "--proxy-pw-base64 [REDACTED_PASSWORD]".
            redacted = System.Text.RegularExpressions.Regex.Replace(redacted, @"(--proxy-pw-base64\s+)[^\s-]+", "$1[REDACTED_PASSWORD]");
            
            return redacted;
        }
        
        /// <summary>
        /// XOR decryption with static key
        /// </summary>
        static byte[] XorDecrypt(byte[] data)
        {
            // The key repeats over the data: byte i is XORed with key[i % key.Length]. Applying
            // the same function twice returns the original bytes, so it both encrypts and
            // decrypts. Empty input gives an empty array.
            byte[] key = Encoding.UTF8.GetBytes("XOR_KEY_PLACEHOLDER");
            byte[] result = new byte[data.Length];
            
            for (int i = 0; i < data.Length; i++)
            {
                result[i] = (byte)(data[i] ^ key[i % key.Length]);
            }
            
            return result;
        }

        /// <summary>
        /// Quotes a single command-line argument when it contains whitespace or quotes
        /// </summary>
        static string QuoteArgument(string value)
        {
            // An empty or null value becomes a literal pair of quotes, so the argument still takes
            // up a position on the command line.
            if (string.IsNullOrEmpty(value))
                return "\"\"";
            // Values with no space, tab or quote pass through unchanged, even if they contain
            // backslashes, because backslashes only matter in front of a quote.
            if (value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
                return value;

            var quoted = new StringBuilder("\"");
            int backslashes = 0;
            // Follows the Windows command-line parsing rules. A run of backslashes is doubled and
            // then gets one more when a quote follows, and it stays as it is before any other
            // character. Trace for the value a "b\ : the output is the opening quote, a, space, \"
            // for the quote, b, then the trailing backslash doubled to \\ and the closing quote.
            foreach (char ch in value)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                quoted.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                quoted.Append(ch);
            }
            // Trailing backslashes are doubled so that the closing quote is not read as an escaped
            // quote.
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }

        /// <summary>
        /// Build TeamViewer assignment command arguments from parameters
        /// </summary>
        static string BuildTeamViewerArguments(Dictionary<string, object> parameters)
        {
            try
            {
                var args = new StringBuilder();
                // Arguments are appended in a fixed order: assign, --api-token, an optional
                // --reassign, then --proxy, --proxy-user and --proxy-pw-base64. Example output:
                // assign --api-token abc --reassign --proxy host:8080 --proxy-user bob.
                args.Append("assign");

                // Required API token
                if (parameters.ContainsKey("apiToken"))
                {
                    args.Append(" --api-token ");
                    args.Append(QuoteArgument(parameters["apiToken"].ToString()));
                }
                else
                {
                    Console.WriteLine("Missing required parameter: apiToken");
                    return null;
                }

                // Optional reassign flag
                if (parameters.ContainsKey("reassign") && 
                    parameters["reassign"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    // JavaScriptSerializer turns JSON true into a bool, whose ToString is "True".
                    // The case-insensitive compare accepts that as well as the string "true".
                    args.Append(" --reassign");
                }

                // Optional proxy settings
                if (parameters.ContainsKey("proxyAddress") && parameters.ContainsKey("proxyPort"))
                {
                    // Address and port are quoted one by one and joined by a colon. An address
                    // containing a space therefore gives "a b":8080 and not one quoted string.
                    args.Append(" --proxy ");
                    args.Append(QuoteArgument(parameters["proxyAddress"].ToString()));
                    args.Append(":");
                    args.Append(QuoteArgument(parameters["proxyPort"].ToString()));

                    // Optional proxy authentication
                    if (parameters.ContainsKey("proxyUser"))
                    {
                        args.Append(" --proxy-user ");
                        args.Append(QuoteArgument(parameters["proxyUser"].ToString()));

                        // The password is added only together with proxyUser, and proxyUser only
                        // when both proxy address and port are present. Any other combination is
                        // silently left out.
                        if (parameters.ContainsKey("proxyPasswordBase64"))
                        {
                            args.Append(" --proxy-pw-base64 ");
                            args.Append(QuoteArgument(parameters["proxyPasswordBase64"].ToString()));
                        }
                    }
                }

                return args.ToString();
            }
            catch (Exception ex)
            {
                // Errors here go only to the console and not to the log file, because this method
                // has no logger.
                Console.WriteLine("Error building TeamViewer arguments: " + ex.Message);
                return null;
            }
        }
    }
}
