using System;
using System.IO;
using log4net;
using Microsoft.Extensions.Configuration;

namespace eInvoice.Core
{
    public static class StaticHelper
    {
        /// <summary>
        /// Binds a configuration section; throws if the section is missing.
        /// </summary>
        public static T TryGetConfigurationOrThrow<T>(ILog? log, IConfiguration config, string section) where T : new()
        {
            var configSection = config.GetSection(section);
            if (!configSection.Exists())
            {
                var msg = $"Configuration section '{section}' is missing";
                log?.Error(msg);
                throw new InvalidOperationException(msg);
            }
            // A section that exists but binds to nothing yields a new T with its default values.
            return configSection.Get<T>() ?? new T();
        }

        /// <summary>
        /// The file as given, else under the program's folder or its config folder; null when none exists.
        /// </summary>
        public static string? FindAndExpandConfigurationFile(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            // Unknown variables stay as literal %NAME% text.
            path = Environment.ExpandEnvironmentVariables(path);
            if (File.Exists(path)) return Path.GetFullPath(path);

            // Search order is: as given (relative to the working directory), then the program
            // folder, then its "config" subfolder; the first hit wins. A rooted path comes back
            // unchanged from Path.Combine.
            foreach (var dir in new[] { AppDomain.CurrentDomain.BaseDirectory, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config") })
            {
                var candidate = Path.Combine(dir, path);
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }
    }
}
