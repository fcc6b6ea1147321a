/*
 * Prints the full name of each assembly loaded in the test's application domain. It asserts
 * nothing, so it passes unless printing throws.
 */
using System;
using HttpServer;
using NUnit.Framework;

namespace CleanCash.Tests.Tests
{
    [TestFixture]
    public class AdminTest
    {
        [Test]
        public void VersionTest()
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Console.WriteLine(assembly.GetName().FullName.ToString());
            }
        }
    }
}
