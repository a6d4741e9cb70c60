/*
 * Tests IniSetting and PublicMethods through their public calls and checks each result against
 * values worked out by hand. The IniSetting test writes to a temp file with the static SaveKey and
 * GetKey helpers, then drives an IniSetting instance on the same file and reads back what it
 * saved. The angle test checks point rotation about a centre, wrapping of angles, the acute-angle
 * rule and the flip rule.
 */
using System;
using System.IO;
using System.Windows;
using CommonClassLibrary;
using Xunit;

namespace SlideTests
{
    public class CommonClassTests
    {
        [Fact]
        public void IniSettingSavesKeysAndReadsThemBack()
        {
            // A GUID name keeps runs from sharing a file, and the finally block deletes the file
            // even when an assertion fails.
            string strFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ini");
            try
            {
                IniSetting.SaveKey(strFile, "Custom", "Language", "Chinese.txt");
                IniSetting.SaveKey(strFile, "Custom", "OldInputPath", "D:\\in");
                // Saving Language a second time is expected to replace the value rather than add a
                // second key, so GetKey returns "English.txt".
                IniSetting.SaveKey(strFile, "Custom", "Language", "English.txt");
                IniSetting.SaveKey(strFile, "Other", "Key", "v");

                Assert.Equal("English.txt", IniSetting.GetKey(strFile, "Custom", "Language"));
                Assert.Equal("D:\\in", IniSetting.GetKey(strFile, "Custom", "OldInputPath"));
                Assert.Equal("v", IniSetting.GetKey(strFile, "Other", "Key"));
                // A missing key in an existing section is expected to give an empty string, while
                // a missing file gives null (see the last assertion).
                Assert.Equal("", IniSetting.GetKey(strFile, "Custom", "Missing"));

                IniSetting iniSetting = new IniSetting(strFile);
                // With the last argument true, the saved text is expected to show the value as
                // "[S]..." without the plain word, yet the static GetKey still returns "secret".
                iniSetting.setKeyValue("Other", "Key", "secret", true);
                iniSetting.SaveToFile(strFile);
                string strText = File.ReadAllText(strFile);
                Assert.Contains("Key=[S]", strText);
                Assert.DoesNotContain("secret", strText);
                Assert.Equal("secret", IniSetting.GetKey(strFile, "Other", "Key"));

                // A deleted key is passed over by later lookups and writes.
                iniSetting.getItem(iniSetting.findSegment("Custom")).deleteKey("Language");
                Assert.Equal("D:\\in", iniSetting.getKeyValue("Custom", "OldInputPath"));
                // Writing another key in the same section must not bring back the deleted Language
                // key.
                iniSetting.setKeyValue("Custom", "OldInputPath", "E:\\in", false);
                Assert.False(iniSetting.getItem(iniSetting.findSegment("Custom")).CheckKeyExist("Language"));
            }
            finally
            {
                File.Delete(strFile);
            }
            // By now the file is deleted, and GetKey is expected to return null rather than "".
            Assert.Null(IniSetting.GetKey(strFile, "Custom", "Language"));
        }

        [Fact]
        public void RotationAndAngleRules()
        {
            // Rotating (2, 1) about (1, 1): the offset (1, 0) turned +90° becomes (0, 1), giving
            // (1, 2), and turned −90° becomes (0, −1), giving (1, 0).
            Assert.Equal(new Point(1, 2), PublicMethods.GetRotatePoint(new Point(2, 1), 90, new Point(1, 1)));
            Assert.Equal(new Point(1, 0), PublicMethods.GetRotatePoint(new Point(2, 1), -90, new Point(1, 1)));
            Point pRotated = PublicMethods.GetRotatePoint(new Point(1, 0), 45, new Point(0, 0));
            // cos 45° and sin 45° are both √0.5, which floating point cannot hold exactly, so the
            // check uses 9 decimal places.
            Assert.Equal(Math.Sqrt(0.5), pRotated.X, 9);
            Assert.Equal(Math.Sqrt(0.5), pRotated.Y, 9);

            // −90 is expected to wrap up to 270, and 390 down to 30.
            Assert.Equal(270, PublicMethods.RemainderAngle(-90, 360));
            Assert.Equal(30, PublicMethods.RemainderAngle(390, 360));
            // Each expected value is the distance to the nearest multiple of 180: 80 stays 80,
            // 180−120 = 60, 200−180 = 20 and 360−300 = 60.
            Assert.Equal(new[] { 80, 60, 20, 60 }, new[] { PublicMethods.GetAcuteAngle(80), PublicMethods.GetAcuteAngle(120), PublicMethods.GetAcuteAngle(200), PublicMethods.GetAcuteAngle(300) });

            // One negative component mirrors 30 to 330, a 0° angle mirrored stays 0 rather than
            // 360, and two negative components cancel, leaving 30.
            Assert.Equal(330, PublicMethods.FlipAngle(new Point(-1, 1), 30));
            Assert.Equal(0, PublicMethods.FlipAngle(new Point(1, -1), 0));
            Assert.Equal(30, PublicMethods.FlipAngle(new Point(-1, -1), 30));
        }
    }
}
