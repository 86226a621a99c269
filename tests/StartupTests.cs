using System.Linq;
using Solvira.Tools;
using Solvira.Tools.LicenseManager.QLM;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class StartupTests
    {
        [Fact]
        public void ShippedProjectStopsAtTheLicenceCheck()
        {
            Support.Start(Support.Project(licence: true));
            Assert.NotNull(Object.FindObjectOfType<LicenseManager>());
            Support.Frames(3);
            Assert.True(Engine.HasQuit);
        }
    }
}
