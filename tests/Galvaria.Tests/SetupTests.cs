/*
 * Covers what of the setup runs without Windows: its texts in both languages, with the
 * placeholders the window formats, and the mapping that turns a failed file operation into the
 * error the window shows. Bezier implements WPF's IEasingFunction, which Mono does not ship, so
 * it is followed through the code only.
 */
using System;
using System.IO;
using System.Linq;
using Galvaria.Setup;
using Xunit;

namespace Galvaria.Tests
{
    public class SetupTests
    {
        [Fact]
        public void Texts_fill_every_field_in_both_languages_and_fall_back_to_russian()
        {
            var ru = Texts.For("ru");
            var uz = Texts.For("uz");
            foreach (var field in typeof(Texts).GetFields().Where(f => !f.IsStatic))
            {
                Assert.False(string.IsNullOrWhiteSpace((string)field.GetValue(ru)), "ru " + field.Name);
                Assert.False(string.IsNullOrWhiteSpace((string)field.GetValue(uz)), "uz " + field.Name);
            }
            foreach (var t in new[] { ru, uz })
            {
                Assert.Contains("C:", string.Format(t.ErrDisk, "C:"));
                Assert.Contains("1.4.0", string.Format(t.Version, "1.4.0"));
                var update = string.Format(t.VersionUpdate, "1.3.0", "1.4.0");
                Assert.True(update.IndexOf("1.3.0") < update.IndexOf("1.4.0"), update);
            }
            Assert.NotEqual(ru.Install, uz.Install);
            Assert.Same(ru, Texts.For("en"));
            Assert.Same(ru, Texts.For(null));
        }

        [Fact]
        public void A_full_disk_reads_as_disk_a_locked_file_as_busy_and_the_rest_as_generic()
        {
            Assert.Equal(Failure.Disk, Installer.Kind(new IOException("full", unchecked((int)0x80070070))));
            Assert.Equal(Failure.Busy, Installer.Kind(new IOException("shared", unchecked((int)0x80070020))));
            Assert.Equal(Failure.Busy, Installer.Kind(new UnauthorizedAccessException()));
            Assert.Equal(Failure.Generic, Installer.Kind(new FileNotFoundException()));
            Assert.Equal(Failure.Generic, Installer.Kind(new InvalidOperationException()));
        }
    }
}
