/*
 * Merges two XML config files: the path given as the first argument (the new file) and the same
 * path with .bak appended (the previous file). ProcessXML backs both up, records the blank-line
 * runs of the .bak file, then edits the .bak document's appSettings and client sections through a
 * fixed sequence of steps, each using the new file's matching section as reference. The merged
 * sections replace those in the new document, the recorded blank lines are written back, and the
 * result is saved as mergedApp.config and copied over the first path. Every step appends to one
 * shared message list, which Log writes to a timestamped file at the end even when a step throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml;
using System.Text;
using System.IO;

namespace UpdateQuinCConfig
{
    class UpdateQuincConfigSimplified
    {
        /// <summary>
        /// Only args[0] is read. Any exception from the steps inside the try is printed and logged
        /// rather than rethrown, so a run that fails before the final copy leaves args[0]
        /// unchanged.
        /// </summary>
        public void ProcessXML(string[] args)
        {
            List<string> processingMessages = new List<string>();
            processingMessages.Add("Starting UpdateQuincConfig executing in new code");
            try
            {
                // When either file is missing, only the message in the else branch is logged.
                if (System.IO.File.Exists(args[0] + ".bak") && System.IO.File.Exists(args[0]))
                {
                    string configFilePathBak = args[0] + ".bak";
                    string configFilePath = args[0];
                    string mergedConfigFilePath = "mergedApp.config";
                    // Copies the current file to args[0].new before anything is written,
                    // overwriting an earlier .new copy.
                    BackupFile(configFilePath, configFilePath + ".new");
                    BackupFilesForDebugging(args[0]);
                    // Blank lines are taken from the .bak file, so the output follows its layout
                    // rather than the new file's.
                    List<EmptyLineInfo> emptyLineInfos = FindEmptyLinesWithContext(args[0] + ".bak");
                    // In the code below, target means the .bak document, which is edited into the
                    // result; source means the new file's document, which serves as reference and
                    // as the final container.
                    XDocument configDocBak = XDocument.Load(configFilePathBak);
                    XDocument configDoc = XDocument.Load(configFilePath);

                    // Remove deleted app settings
                    XElement targetAppSettings = configDocBak.Descendants("appSettings").FirstOrDefault();
                    XElement sourceAppSettings = configDoc.Descendants("appSettings").FirstOrDefault();
                    if (targetAppSettings != null && sourceAppSettings != null)
                    {
                        // The order matters. RemoveDeletedAppSettings must run before
                        // MergeAppSettings, whose lookup by .bak key assumes every remaining .bak
                        // key exists in the new file. KeysToOverrideWithNewFile copies the new
                        // file's values into the .bak entries, so the later value comparison
                        // leaves them as they are. ModifyUpdatedKeysInNewFile runs last, so its
                        // fixed values win.
                        RemoveDeletedAppSettings(targetAppSettings, sourceAppSettings, processingMessages);
                        KeysToOverrideWithNewFile(targetAppSettings, sourceAppSettings, processingMessages);
                        MergeAppSettings(targetAppSettings, sourceAppSettings, processingMessages);
                        ModifyUpdatedKeysInNewFile(targetAppSettings, processingMessages);
                    }

                    XElement targetClient = configDocBak.Descendants("client").FirstOrDefault();
                    XElement sourceClient = configDoc.Descendants("client").FirstOrDefault();
                    if (targetClient != null && sourceClient != null)
                    {
                        // Runs only when both documents have a client element; in the else-if
                        // cases below, the .bak section is used unmerged.
                        MergeEndpoints(targetClient, sourceClient, processingMessages);
                    }

                    // Replace merged sections in the source config
                    if (sourceAppSettings != null && targetAppSettings != null)
                    {
                        // The merged .bak section takes the place of the new file's section, while
                        // the new file's other sections stay as they were.
                        sourceAppSettings.ReplaceWith(targetAppSettings);
                    }
                    else if (sourceAppSettings == null && targetAppSettings != null)
                    {
                        // When only the .bak file has the section, it is appended at the end of
                        // the root unchanged, since none of the merge steps ran for it.
                        configDoc.Root.Add(targetAppSettings);
                    }
                    if (sourceClient != null && targetClient != null)
                    {
                        sourceClient.ReplaceWith(targetClient);
                    }
                    else if (sourceClient == null && targetClient != null)
                    {
                        configDoc.Root.Add(targetClient);
                    }
                    // ToString gives indented XML without the declaration; the blank-line runs are
                    // spliced into that text and the result is reparsed.
                    string xmlWithEmptyLinesReinserted = ReinsertEmptyLines(configDoc.ToString(), emptyLineInfos, processingMessages);
                    configDoc = LoadXDocumentWithEmptyLines(xmlWithEmptyLinesReinserted);
                    // Save the merged document as mergedApp.config
                    configDoc.Save(mergedConfigFilePath);
                    // mergedApp.config is relative to the working directory; it is then copied
                    // over args[0], replacing it.
                    System.IO.File.Copy(mergedConfigFilePath, configFilePath, true);
                }
                else
                {
                    processingMessages.Add("No action performed due to unavailability of bak file.");
                }
            }
            catch (Exception e)
            {
                // The exception is only reported; Log below still runs with the messages gathered
                // so far.
                Console.WriteLine(e);
                processingMessages.Add("Exception occured in ProcessXML: " + e);
            }
            Log(processingMessages);
        }

        /// <summary>
        /// Reads the whole file and returns one entry per run of consecutive lines that are empty
        /// or whitespace-only, together with the nearest non-empty lines around it. For lines
        /// "&lt;a&gt;", "", "  ", "&lt;b&gt;" it returns Before "&lt;a&gt;", Count 2, After
        /// "&lt;b&gt;". A run at the start of the file has a null Before; a run at the end is
        /// recorded after the loop.
        /// </summary>
        private List<EmptyLineInfo> FindEmptyLinesWithContext(string filePath)
        {
            List<EmptyLineInfo> emptyLineDetails = new List<EmptyLineInfo>();

            using (StreamReader reader = new StreamReader(filePath))
            {
                string line;
                string lastNonEmptyLine = null;
                int emptyLineCount = 0;

                // Read all lines to get context for empty lines
                List<string> allLines = new List<string>();
                while ((line = reader.ReadLine()) != null)
                {
                    allLines.Add(line);
                }

                // Analyze lines to find empty line blocks with context
                for (int i = 0; i < allLines.Count; i++)
                {
                    if (string.IsNullOrWhiteSpace(allLines[i]))
                    {
                        emptyLineCount++;
                    }
                    else
                    {
                        if (emptyLineCount > 0)
                        {
                            string nextNonEmptyLine = allLines[i];
                            emptyLineDetails.Add(new EmptyLineInfo
                            {
                                Before = lastNonEmptyLine,
                                Count = emptyLineCount,
                                After = nextNonEmptyLine
                            });
                            emptyLineCount = 0;
                        }
                        // Updated for every non-empty line, so Before is always the line directly
                        // above the run.
                        lastNonEmptyLine = allLines[i];
                    }
                }

                // Catch-all for trailing empty lines at the end of the file
                if (emptyLineCount > 0)
                {
                    // After is set to a non-null string so that ReinsertEmptyLines can call Trim
                    // on it without a null check.
                    emptyLineDetails.Add(new EmptyLineInfo
                    {
                        Before = lastNonEmptyLine,
                        Count = emptyLineCount,
                        After = string.Empty
                    });
                }
            }

            return emptyLineDetails;
        }
        
        /// <summary>
        /// Rebuilds the text line by line. After each line it appends Count blank lines for every
        /// entry whose Before matches that line or whose After matches the next line, comparing
        /// trimmed text. For example, with an entry Before "&lt;a&gt;", Count 2, a line "
        /// &lt;a&gt;" is followed by two blank lines. Lines are matched by content only, so a line
        /// that occurs several times gets the blanks after each occurrence.
        /// </summary>
        private string ReinsertEmptyLines(string processedXml, List<EmptyLineInfo> emptyLineInfos, List<string>  messages)
        {
            StringReader stringReader = new StringReader(processedXml);
            StringBuilder updatedXml = new StringBuilder();
            string line;
            int lineCounter = 0;
            // Splitting on \n gives the same lines indexed from 0, so processedLines[lineCounter]
            // is the line after the one just read; Trim strips any leftover \r.
            string[] processedLines = processedXml.Split('\n');

            while ((line = stringReader.ReadLine()) != null)
            {
                lineCounter++;
                updatedXml.AppendLine(line);

                foreach (var info in emptyLineInfos)
                {
                    // Peek returning -1 means the last line has been read, which keeps the index
                    // into processedLines in range. Before is null for a run at the start of the
                    // file, and then only the After test can match.
                    if ((lineCounter > 0 && line.Trim().Equals(info.Before?.Trim())) ||
                        (stringReader.Peek() != -1 && processedLines[lineCounter].Trim().Equals(info.After.Trim())))
                    {
                        for (int i = 0; i < info.Count; i++)
                        {
                            // One message is logged for each inserted blank line.
                            messages.Add("Empty Line adding before " + info.Before?.Trim() + " and after " + info.After.Trim());
                            updatedXml.AppendLine();
                        }
                    }
                }
            }

            return updatedXml.ToString();
        }


        /// <summary>
        /// Parses the text with whitespace not ignored, so the reader reports the blank lines as
        /// whitespace instead of dropping them; ConformanceLevel.Document requires a single root
        /// element.
        /// </summary>
        private XDocument LoadXDocumentWithEmptyLines(string xmlString)
        {
            var readerSettings = new XmlReaderSettings
            {
                IgnoreWhitespace = false,
                ConformanceLevel = ConformanceLevel.Document
            };

            using (var xmlReader = XmlReader.Create(new StringReader(xmlString), readerSettings))
            {
                return XDocument.Load(xmlReader);
            }
        }

        /// <summary>
        /// Overwrites backupFilePath if it exists; does nothing when the source file is missing.
        /// </summary>
        private void BackupFile(string sourceFilePath, string backupFilePath)
        {
            if (System.IO.File.Exists(sourceFilePath))
            {
                System.IO.File.Copy(sourceFilePath, backupFilePath, true);
            }
        }


        /// <summary>
        /// Writes each message, stamped with the time of writing, to a new file named after the
        /// current second under a fixed public folder, creating the folder when needed. Two runs in
        /// the same second append to the same file. A write failure is printed and rethrown, and
        /// because ProcessXML calls this outside its try, the exception leaves ProcessXML.
        /// </summary>
        private void Log(List<string> messages)
        {
            // Define the log directory and file path
            string logDirectory = @"C:\Users\Public\Documents\BriteRa\Forensic_ToolsLogs\patch_logs";
            if (!System.IO.Directory.Exists(logDirectory))
            {
                System.IO.Directory.CreateDirectory(logDirectory);
            }
            string logFilePath = Path.Combine(logDirectory, "UpdateQuincConfig_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".log");

            try
            {
                // Open the file with the append flag set to true
                using (StreamWriter sw = new StreamWriter(logFilePath, true))
                {
                    // Write each message to the log file
                    foreach (var message in messages)
                    {
                        string logEntry = string.Format("{0:yyyy-MM-dd HH:mm:ss} - {1}", DateTime.Now, message);
                        sw.WriteLine(logEntry);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred while writing to the log file: " + ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Copies args[0] and args[0].bak into the log folder under their own names, overwriting
        /// copies from earlier runs. Errors are rethrown to the catch in ProcessXML.
        /// </summary>
        private void BackupFilesForDebugging(String sourceFilePath)
        {
            string logDirectory = @"C:\Users\Public\Documents\BriteRa\Forensic_ToolsLogs\patch_logs";
            if (!System.IO.Directory.Exists(logDirectory))
            {
                System.IO.Directory.CreateDirectory(logDirectory);
            }
            try
            {
                if (File.Exists(sourceFilePath))
                {
                    string destinationFilePath = Path.Combine(logDirectory, Path.GetFileName(sourceFilePath));
                    File.Copy(sourceFilePath, destinationFilePath, true);
                }
                if (File.Exists(sourceFilePath + ".bak"))
                {
                    string destinationFilePath = Path.Combine(logDirectory, Path.GetFileName(sourceFilePath + ".bak"));
                    File.Copy(sourceFilePath + ".bak", destinationFilePath, true);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred while writing to the log file method BackupFilesForDebugging: " + ex.Message);
                throw;
            }
            
        }
        /// <summary>
        /// The target ends up holding the shipped add elements and comments, in the shipped order,
        /// minus the four ignored keys that the target lacks. Values are copied back into the
        /// shipped elements through sourceSettingsDict before the move.
        /// </summary>
        private void MergeAppSettings(XElement targetAppSettings, XElement sourceAppSettings, List<string> messages)
        {
            // Holds the trimmed comment texts already placed by AddComments, shared across all
            // elements in this call.
            var processedComments = new HashSet<string>();

            // Convert targetAppSettings elements into a dictionary for quick access
            var targetSettingsDict = targetAppSettings.Elements("add")
                                            .ToDictionary(e => e.Attribute("key")?.Value);

            //Keys that should remain unmodified in the final config. Should pick the values of these keys from private content.
            List<string> keysToBeIgnoredFromTrunk = new List<string>
            {
                "LivePreviewCOA",
                "LivePreviewROA",
                "SystemSummaryFilterPath",
                "UsePDFTronForRedaction"
            };

            //Adding new keys that are added in trunk.
            var newNodes = new List<XNode>();
            // Walks the new file's nodes in order, so the result keeps that order; only add
            // elements and comments are collected. An ignored key is kept only when the .bak file
            // has it too: LivePreviewCOA present in the new file but not in .bak is dropped, while
            // if it is in both it is kept and its .bak value is copied in below. An add element
            // without a key attribute is dropped.
            foreach (var node in sourceAppSettings.Nodes())
            {
                if (node is XElement element && element.Name == "add")
                {
                    var keyValue = element.Attribute("key")?.Value;
                    if (keyValue != null && (!keysToBeIgnoredFromTrunk.Contains(keyValue) || targetSettingsDict.ContainsKey(keyValue)))
                    {
                        var comments = GetComments(element);
                        AddComments(element, comments, processedComments);
                        newNodes.Add(element);
                    }
                }
                else if (node is XComment commentNode)
                {
                    //Leave comments as this might have duplicate comments added.
                    newNodes.Add(commentNode);
                }
            }
            // ToDictionary throws on a missing or duplicate key, and the caller's catch turns that
            // into a log message.
            var sourceSettingsDict = sourceAppSettings.Elements("add")
                                       .ToDictionary(e => e.Attribute("key")?.Value);
            //Detecting updated keys in trunk based on the value.
            foreach (var element in targetAppSettings.Elements("add"))
            {
                var targetKey = element.Attribute("key")?.Value;
                // The indexer throws when a .bak key is not in the new file; when called from
                // ProcessXML, RemoveDeletedAppSettings has already removed such keys.
                XElement sourceElement = sourceSettingsDict[targetKey];
                // When the values differ, the new file's element takes the .bak value, except for
                // servicepacknumber (in any case), whose new-file value is kept. Example: for a
                // key with .bak value 5 and new value 7, the result is 5.
                if (element.Attribute("value")?.Value != sourceElement.Attribute("value")?.Value)
                {
                    var message = "AppSetting difference found Key: " + targetKey + " value in trunk : " + sourceElement.Attribute("value")?.Value + " value in bak file " + element.Attribute("value")?.Value + ". Final value updating is " + element.Attribute("value")?.Value + ".";
                    // Service pack number should pick up the value from new file. 
                    if (targetKey.ToLower() == "servicepacknumber")
                    {
                        sourceSettingsDict[targetKey].SetAttributeValue("value", sourceElement.Attribute("value")?.Value);
                    }
                    else
                    {
                        sourceSettingsDict[targetKey].SetAttributeValue("value", element.Attribute("value")?.Value);
                    }
                    messages.Add(message);
                }
            }
            // Replace the current content of targetAppSettings with newNodes to reflect additions and deletions
            targetAppSettings.ReplaceNodes(newNodes);
        }

        /// <summary>
        /// Forces a fixed value for each listed key found in the merged section, matching key names
        /// with exact case; a key absent from the section is not added. Example: maxviewersizeinmb
        /// at 50 becomes 100 and a message is logged, while at 100 nothing happens. Every add
        /// element must have a key attribute, because its Value is read without a null check.
        /// </summary>
        private void ModifyUpdatedKeysInNewFile(XElement targetAppSettings, List<string> messages)
        {
            // Dictionary of keys to be overwritten with new values
            Dictionary<string, string> updateKeyValues = new Dictionary<string, string>
            {
                {"maxviewersizeinmb","100" },
                {"licensegeneratorurl","https://licensingservice.example" },
                {"runreindexjobs","false" },
                {"AgentNotificationInterval","15" },
                {"LegacyS3","true" }
            };

            foreach (var key in updateKeyValues.Keys)
            {
                var element = targetAppSettings.Elements("add")
                                                .FirstOrDefault(e => e.Attribute("key").Value == key);

                if (element != null && element.Attribute("value").Value != updateKeyValues[key])
                {
                    var message = "AppSetting overriding Key: " + key + " value in trunk : " + element.Attribute("value")?.Value + " value in private content " + updateKeyValues[key] + ".";
                    element.SetAttributeValue("value", updateKeyValues[key]);
                    messages.Add(message);
                }
            }
        }

        /// <summary>
        /// For each listed key present in both sections, matched ignoring case, the .bak entry
        /// takes the new file's value and a message is logged whether or not the value changed.
        /// Keys missing from either side are left alone. Every key attribute, and the new element's
        /// value attribute, are read without null checks.
        /// </summary>
        private void KeysToOverrideWithNewFile(XElement finalAppSettings, XElement newAppSettings, List<string> messages)
        {
            List<string> keysToBeConsideredFromNewFiles = new List<string>
            {
                "ftkplusliteinstallerurl",
                "IsEDDM",
                "CloudUploadServiceUrl"
            };
            foreach (var key in keysToBeConsideredFromNewFiles)
            {
                var finalElement = finalAppSettings.Elements("add")
                                                    .FirstOrDefault(e => e.Attribute("key").Value.ToLower() == key.ToLower());
                var newElement = newAppSettings.Elements("add")
                                               .FirstOrDefault(e => e.Attribute("key").Value.ToLower() == key.ToLower());

                if (finalElement != null && newElement != null)
                {
                    var message = "AppSetting value considered from new file Key: " + key + " value in bak file : " + finalElement.Attribute("value")?.Value + " value in new  " + newElement.Attribute("value").Value + ".";
                    finalElement.SetAttributeValue("value", newElement.Attribute("value").Value);
                    messages.Add(message);
                }
            }
        }
        /// <summary>
        /// Builds the final endpoint list in sourceClient: endpoints named only in the .bak client
        /// are appended to it, then the .bak client's children are replaced by sourceClient's
        /// elements. The result is the new file's endpoints in their order, followed by the
        /// .bak-only ones. For a name present in both, a difference in address, binding or contract
        /// is logged, and the final list holds the new file's version. Unnamed .bak endpoints are
        /// skipped, only elements are carried over, and a missing or repeated name in the new file
        /// makes ToDictionary throw.
        /// </summary>
        private void MergeEndpoints(XElement targetClient, XElement sourceClient, List<string> messages)
        {
            var sourceEndpointsDict = sourceClient.Elements("endpoint")
                                                  .ToDictionary(e => e.Attribute("name")?.Value);

            // Check for modifications and new additions from the source
            foreach (var targetEndpoint in targetClient.Elements("endpoint"))
            {
                var targetName = targetEndpoint.Attribute("name")?.Value;
                if (targetName != null)
                {
                    if (sourceEndpointsDict.ContainsKey(targetName))
                    {
                        var sourceEndpoint = sourceEndpointsDict[targetName];
                        // Compare attributes to check if they are the same
                        if (sourceEndpoint.Attribute("address")?.Value != targetEndpoint.Attribute("address")?.Value ||
                            sourceEndpoint.Attribute("binding")?.Value != targetEndpoint.Attribute("binding")?.Value ||
                            sourceEndpoint.Attribute("contract")?.Value != targetEndpoint.Attribute("contract")?.Value)
                        {
                            targetEndpoint.ReplaceWith(targetEndpoint);
                            messages.Add(string.Format("Endpoint: Updating endpoint which is modified in trunk endpoint: {0}.",targetEndpoint));
                        }
                    }
                    else
                    {
                        // Add new endpoint if not found in source
                        sourceClient.Add(targetEndpoint);
                        messages.Add(string.Format("Endpoint: Adding new endpoint which is not in sourceClient: {0}.", targetEndpoint));
                    }
                }
            }
            targetClient.ReplaceAll(sourceClient.Elements());
        }
        //This method Removes the setting which is deleted in trunk.
        private void RemoveDeletedAppSettings(XElement targetAppSettings, XElement newAppSettings, List<string> messages)
        {   
            // Keys are compared with exact case. A .bak add without a key is kept only if the new
            // file also has a keyless add, since the set stores null like any other key.
            var newSettingsKeys = new HashSet<string>(newAppSettings.Elements("add")
                                                     .Select(e => e.Attribute("key")?.Value));

            //Remove the keys that are not present in new file.
            var elementsToRemove = targetAppSettings.Elements("add")
                                                    .Where(e => !newSettingsKeys.Contains(e.Attribute("key")?.Value))
                                                    .ToList();
            // The list is collected first, so removals do not disturb the enumeration. Example:
            // .bak keys A and B with new keys A and C remove B; C is added later by
            // MergeAppSettings.
            foreach (var element in elementsToRemove)
            {
                // Removes only comments nested inside the element, not those standing before it as
                // siblings.
                RemoveComments(element);
                element.Remove();
                // Formats the removed element as XML text, which is still available after Remove.
                messages.Add(string.Format("AppSetting removing the key as this is deleted in trunk {0}.", element)); 
            }
        }
        /// <summary>
        /// This method removes all comments associated with an element
        /// </summary>
        /// <param name="element"></param>
        private void RemoveComments(XElement element)
        {
            var childComments = element.Nodes().OfType<XComment>().ToList();
            foreach (var comment in childComments)
            {
                comment.Remove();
            }
        }
        /// <summary>
        /// To add the comments when a setting is getting added while performing merge operation
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        private XComment[] GetComments(XElement element)
        {
            // Returns every comment among all preceding siblings, not only those directly above,
            // in document order.
            return element.NodesBeforeSelf().OfType<XComment>().ToArray();
        }

        /// <summary>
        /// Inserts each given comment before the element unless its trimmed text is already among
        /// the element's preceding comments or was placed earlier in the same MergeAppSettings
        /// call.
        /// </summary>
        private void AddComments(XElement element, XComment[] comments, HashSet<string> processedComments)
        {
            // Precollect existing comments immediately before the element to avoid duplicates
            var existingComments = new HashSet<string>(
                element.NodesBeforeSelf().OfType<XComment>()
                .Select(c => c.Value.Trim())
            );

            foreach (var comment in comments.Reverse())  // Process in reverse to maintain order
            {
                var trimmedCommentValue = comment.Value.Trim();

                // Check against processed comments only if it does not exist in the existingComments
                if (!processedComments.Contains(trimmedCommentValue) && !existingComments.Contains(trimmedCommentValue))
                {
                    element.AddBeforeSelf(comment);
                    // Recording the text in processedComments stops the same comment text from
                    // being placed before any later element in this merge.
                    processedComments.Add(trimmedCommentValue);
                    existingComments.Add(trimmedCommentValue); // Track this addition to avoid repeated addition in this call
                }
            }
        }
    }
}
