using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using NAudio.Wave;
using Xunit;

namespace Racetrack.Tests
{
    /// <summary>
    /// The jobs' methods are private, so they are reached through reflection on the built program.
    /// </summary>
    public class ProgramTests
    {
        private static void Call(string method, params object[] args)
        {
            // Passing true makes a renamed type fail loudly instead of returning null.
            Type program = Type.GetType("Racetrack.Program, Racetrack", true);
            program.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        private static string NewFolder()
        {
            // Each test gets its own random folder so tests never share files. The folders are not
            // removed afterwards.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        [Fact]
        public void DirectoryCopyCopiesTreeOverwritesAndKeepsTargetFiles()
        {
            string source = NewFolder(), target = NewFolder();
            Directory.CreateDirectory(Path.Combine(source, "a", "b"));
            File.WriteAllText(Path.Combine(source, "a", "b", "deep.txt"), "deep");
            File.WriteAllText(Path.Combine(source, "same.txt"), "new");
            File.WriteAllText(Path.Combine(target, "same.txt"), "old");
            File.WriteAllText(Path.Combine(target, "only.txt"), "only");

            Call("DirectoryCopy", source, target);

            Assert.Equal("deep", File.ReadAllText(Path.Combine(target, "a", "b", "deep.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(target, "same.txt")));
            // A file found only in the target must survive, so the copy merges into the target
            // instead of mirroring the source.
            Assert.Equal("only", File.ReadAllText(Path.Combine(target, "only.txt")));
        }

        [Fact]
        public void DirectoryCopyRefusesDestinationInsideSource()
        {
            string source = NewFolder();
            File.WriteAllText(Path.Combine(source, "same.txt"), "mod");
            string clone = Directory.CreateDirectory(Path.Combine(source, "clone")).FullName;

            Call("DirectoryCopy", source, clone);

            // A destination inside the source has to stay empty, because copying into it would
            // make the copy feed itself.
            Assert.Empty(Directory.GetFileSystemEntries(clone));
        }

        [Fact]
        public void CopiesReportDeniedDestinationWithoutThrowing()
        {
            string source = NewFolder();
            string truck = Path.Combine(source, "truck.BSA");
            File.WriteAllBytes(truck, new byte[] { 1 });

            // /sys refuses new entries even to root.
            Call("DirectoryCopy", source, "/sys/" + Path.GetRandomFileName());
            // There is no assertion here: the test passes as long as neither call lets an
            // exception escape.
            Call("FileMove", truck, "/sys", false, false);
        }

        [Fact]
        public void FileMoveSavesImageAsMipHoldingPng()
        {
            string source = NewFolder(), target = NewFolder();
            string car = Path.Combine(source, "car.png");
            using (var bitmap = new Bitmap(2, 2))
            {
                bitmap.SetPixel(0, 0, Color.Red);
                bitmap.Save(car, ImageFormat.Png);
            }

            Call("FileMove", car, target, true, false);

            byte[] mip = File.ReadAllBytes(Path.Combine(target, "car.MIP"));
            // The .MIP file must start with the PNG signature, so the image is stored as PNG bytes
            // under the .MIP name.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, new[] { mip[0], mip[1], mip[2], mip[3] });
        }

        [Fact]
        public void FileMoveWritesSoundAsAiffOverwritingOldOne()
        {
            string source = NewFolder(), target = NewFolder();
            string horn = Path.Combine(source, "horn.wav");
            using (var wav = new WaveFileWriter(horn, new WaveFormat(22050, 16, 1)))
            {
                wav.WriteSamples(new short[] { 0, 16384, -16384 }, 0, 3);
            }
            File.WriteAllText(Path.Combine(target, "horn.AIF"), "an older sound");

            Call("FileMove", horn, target, false, true);

            using (var aiff = new AiffFileReader(Path.Combine(target, "horn.AIF")))
            {
                // Six bytes hold three 16-bit mono samples.
                byte[] pcm = new byte[6];
                Assert.Equal(new WaveFormat(22050, 16, 1), aiff.WaveFormat);
                Assert.Equal(6, aiff.Read(pcm, 0, pcm.Length));
                // The expected values are one step smaller in magnitude than the 16384 and -16384
                // written, so the WAV to AIFF conversion is not bit-exact and this test pins that
                // loss.
                Assert.Equal(new short[] { 0, 16383, -16383 }, new[] { BitConverter.ToInt16(pcm, 0), BitConverter.ToInt16(pcm, 2), BitConverter.ToInt16(pcm, 4) });
            }
        }

        [Fact]
        public void FileMoveCopiesModelUnchangedIntoDestination()
        {
            string source = NewFolder(), target = NewFolder();
            string truck = Path.Combine(source, "truck.BSA");
            byte[] model = { 1, 2, 3, 4 };
            File.WriteAllBytes(truck, model);

            Call("FileMove", truck, target, false, false);

            Assert.Equal(model, File.ReadAllBytes(Path.Combine(target, "truck.BSA")));
            // The source file must still exist afterwards, so this call copies rather than moves.
            Assert.Equal(model, File.ReadAllBytes(truck));
        }
    }
}
