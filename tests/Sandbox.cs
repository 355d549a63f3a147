using System;
using System.IO;
using System.Linq;
using Xunit;

// The tests change process-wide environment variables, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlveTor.Tests
{
    /// <summary>
    /// A fresh home for each test: %APPDATA% and %LOCALAPPDATA% (XDG_CONFIG_HOME and XDG_DATA_HOME
    /// under Mono) point into it, and Root is an ALVETOR folder inside it.
    /// </summary>
    public abstract class Sandbox : IDisposable
    {
        protected readonly string Home = Path.Combine(Path.GetTempPath(), "alvetor-test-" + Guid.NewGuid().ToString("N"));
        protected string Root { get { return Path.Combine(Home, "ALVETOR"); } }

        protected Sandbox()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        }

        /// <summary>Writes alvetor.cfg with these [Accounts] lines.</summary>
        protected void Cfg(params string[] accounts)
        {
            string dir = Path.Combine(Home, "config", "ALVETOR");
            Directory.CreateDirectory(dir);
            File.WriteAllLines(Path.Combine(dir, "alvetor.cfg"), new[] { "[Accounts]" }.Concat(accounts));
        }

        /// <summary>A signed-in account 0 whose only folder is Root, written as the client writes it.</summary>
        protected void SignedInCfg(string user = "ann")
        {
            Cfg("0\\url=https://cloud.example.test", "0\\dav_user=" + user,
                "0\\Folders\\1\\localPath=" + Root.Replace('\\', '/') + "/", "0\\Folders\\1\\targetPath=/");
        }

        protected string Dir(params string[] parts)
        {
            string path = Path.Combine(new[] { Home }.Concat(parts).ToArray());
            Directory.CreateDirectory(path);
            return path;
        }

        public void Dispose()
        {
            try { Directory.Delete(Home, true); } catch (IOException) { }
        }
    }
}
