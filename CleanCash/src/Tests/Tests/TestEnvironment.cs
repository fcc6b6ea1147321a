using System;
using NUnit.Framework;

/// <summary>
/// On Unix ConfigurationFilesManager watches /etc/ccserver.d, so the directory must exist.
/// </summary>
[SetUpFixture]
public class TestEnvironment
{
    [OneTimeSetUp]
    public void CreateConfigurationDirectory()
    {
        if (Environment.OSVersion.Platform == PlatformID.Unix)
            System.IO.Directory.CreateDirectory("/etc/ccserver.d");
    }
}
