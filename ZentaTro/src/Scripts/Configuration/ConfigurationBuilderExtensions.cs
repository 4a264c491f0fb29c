/*
 * Extends ConfigurationBuilder with helpers that layer XML files and command-line flags.
 * AppendLauncherConfig appends a base file and can then add a tester file and an environment file
 * that sit beside it. Each of these is moved into the base file's slot in builder.Configurations
 * through Reinsert. InsertXMLFileToIndex appends and moves a single file the same way.
 * AppendFromCommandLine turns dash-prefixed process arguments into a dictionary source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Platform;
using Downloader.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZentaTro.Scripts.Configuration
{
    public static class ConfigurationBuilderExtensions
    {
        public static ConfigurationBuilder AppendLauncherConfig(this ConfigurationBuilder builder, string path,
            bool appendTesterConfig = true, bool appendEnvironmentConfig = true)
        {
            builder.AppendXmlFile(path, true);
            // Remembers where the base file sits, so that later files can be moved into that
            // position ahead of it.
            var launcherConfigurationIndex = builder.Configurations.Count - 1;
            var directory = Path.GetDirectoryName(path);
            var fileName = Path.GetFileNameWithoutExtension(path);

            // The tester file is looked for only when the "tester" value read from the builder is
            // true. For "cfg/launcher.xml" it is "cfg/launcher.tester.xml".
            if (appendTesterConfig && builder.GetValue("tester", false))
            {
                var testerFilename = directory + "/" + fileName + ".tester.xml";
                InsertXMLFileToIndex(builder, testerFilename, launcherConfigurationIndex);
                // Count - 1 is the base file again, because the insert pushed it back one place.
                // Example with the base at 2: the tester moves to 2 and the base to 3. The
                // environment file then moves to 3 and the base to 4, giving the order tester,
                // environment, base.
                launcherConfigurationIndex = builder.Configurations.Count - 1;
                // env after tester
            }

            if (appendEnvironmentConfig)
            {
                var environment = builder.GetValue("environment", string.Empty);
                if (!string.IsNullOrEmpty(environment))
                {
                    // The separator is always "/". For example, environment "dev" with
                    // "cfg/launcher.xml" gives "cfg/launcher.dev.xml".
                    var environmentPath = directory + "/" + fileName + "." + environment + ".xml";
                    builder.AppendXmlFile(environmentPath, false);
                    var toIndex = builder.Configurations.Count - 1;
                    if (toIndex != launcherConfigurationIndex)
                        Reinsert(builder.Configurations, toIndex, launcherConfigurationIndex);
                }
            }

            return builder;
        }

        public static ConfigurationBuilder InsertXMLFileToIndex(this ConfigurationBuilder builder, string path,
            int toIndex, bool required = false)
        {
            builder.AppendXmlFile(path, required);
            int fromIndex = builder.Configurations.Count - 1;
            Reinsert(builder.Configurations, fromIndex, toIndex);
            return builder;
        }

        /// <summary>
        /// Moves the element at from to position to. Removal is by value, so when the list holds
        /// duplicates, the first equal element is the one removed.
        /// </summary>
        public static void Reinsert<T>(IList<T> inList, int from, int to)
        {
            if (from == to)
                return;
            T item = inList[from];
            inList.Remove(item);
            // The insert happens after the removal, so to indexes the shortened list. Moving 4 to
            // 2 shifts the former items 2 and 3 up by one.
            inList.Insert(to, item);
        }

        /// <summary>
        /// Appends parameters from command line, left partition must be started with "-". Prefix can be used to avoid conflicts with other configs.
        /// Example: -show-debug-buttons => parameter name "show-debug-buttons" with value true (bool), 
        //           -environment eee => parameter name "environment" with value "eee" (string)
        /// </summary>
        /// <param name="prefix">parameters names will be like {prefix}:{parameter-without-"-"}</param>
        public static ConfigurationBuilder AppendFromCommandLine(this ConfigurationBuilder builder, string prefix = null)
        {
            var args = Environment.GetCommandLineArgs();
            // GetCommandLineArgs puts the program path at index 0, so a length of 1 means there
            // are no arguments.
            if (args.Length == 1)
                return builder;

            var dict = new Dictionary<string, object>();
            for (var i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                if (!arg.StartsWith("-"))
                    continue;

                // Every leading dash is stripped, so "--x" and "-x" give the same name. With
                // prefix "app" the name becomes "app:x". A repeated flag overwrites the earlier
                // value.
                var name = !string.IsNullOrEmpty(prefix) ? (prefix + ":" + arg.TrimStart('-')) : arg.TrimStart('-');
                // The following argument counts as this flag's value unless it starts with "-".
                // For example, "-environment dev -debug" gives environment="dev" and debug=true.
                // The value is not read as a flag itself because it has no dash. A value such as
                // "-1" is taken as a flag.
                bool nextIsValue = i + 1 < args.Length && !args[i + 1].StartsWith("-");
                if (nextIsValue)
                    dict[name] = args[i + 1];
                else
                    dict[name] = true;
            }

            builder.AppendDictionary(dict);

            return builder;
        }
    }
}
