/*
 * Checks, without starting WPF, that src/MainWindow.xaml still holds what the window's code looks
 * up by name. FindSrc locates src once, and Markup, loaded from it, is shared by every test. Tags
 * and WindowResourceKeys pull Tag values and resource keys from Markup, and the tests match them
 * against settings defaults, embedded resources and key patterns.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using BatteryLimiter.Properties;
using Xunit;

namespace BatteryLimiter.Tests
{
    /// <summary>
    /// WPF does not run here, so these read src/MainWindow.xaml and check what each job of
    /// MainWindow.xaml.cs looks up by name when it runs.
    /// </summary>
    public class MainWindowTests
    {
        static readonly XNamespace Wpf = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

        static readonly string Src = FindSrc();
        static readonly XDocument Markup = XDocument.Load(Path.Combine(Src, "MainWindow.xaml"));

        /// <summary>
        /// Climbs parent folders from the test's base directory until one contains
        /// src/MainWindow.xaml.
        /// </summary>
        static string FindSrc()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "src", "MainWindow.xaml")))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, "src");
        }

        /// <summary>
        /// Yields, in document order, the Tag of each element of that type whose event attribute
        /// names the handler; a match without a Tag gives null.
        /// </summary>
        static string[] Tags(string element, string eventName, string handler)
        {
            return Markup.Descendants(Wpf + element)
                .Where(e => (string)e.Attribute(eventName) == handler)
                .Select(e => (string)e.Attribute("Tag")).ToArray();
        }

        static string[] WindowResourceKeys()
        {
            return Markup.Root.Element(Wpf + "Window.Resources").Elements()
                .Select(e => (string)e.Attribute(X + "Key")).ToArray();
        }

        static string[] ConnectLines(string generatedFile)
        {
            string text = File.ReadAllText(generatedFile);
            // Lazily matches from Connect( up to the first line that is only a closing brace at
            // eight spaces of indent; no match gives an empty string.
            string connect = Regex.Match(text, @"IComponentConnector\.Connect\(.*?\n        }", RegexOptions.Singleline).Value;
            // Trimming and dropping blank and #line lines leaves only statements, so differing
            // paths and positions don't break equality.
            return connect.Split('\n').Select(l => l.Trim())
                .Where(l => l.Length > 0 && !l.StartsWith("#line")).ToArray();
        }

        [Fact]
        public void MarkupJoinsTheCodeAsTheFirstCommitRecords()
        {
            // Takes the most recently written MainWindow.g.cs under src/obj; First throws if there
            // is none.
            string regenerated = Directory.GetFiles(Path.Combine(Src, "obj"), "MainWindow.g.cs", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();

            string[] expected = ConnectLines(Path.Combine(Src, "MainWindow.g.cs"));
            // Fails at once if the pattern matched nothing, rather than comparing two empty
            // arrays.
            Assert.Contains("case 58:", expected);
            Assert.Equal(expected, ConnectLines(regenerated));
        }

        [Fact]
        public void EverySoundSwatchAndTheDefaultSoundAreBuiltInWaves()
        {
            string[] sounds = Tags("Rectangle", "MouseLeftButtonDown", "Ellipse_MouseLeftButtonDown");
            Assert.Equal(5, sounds.Length);

            foreach (string name in sounds.Concat(new[] { (string)Settings.Default.Properties["AlarmSound"].DefaultValue }))
            {
                // Each swatch Tag and the AlarmSound default must name an embedded stream with a
                // WAV header, which has RIFF in bytes 0–3 and WAVE in bytes 8–11.
                using (var stream = Resources.ResourceManager.GetStream(name))
                {
                    Assert.True(stream != null, name);
                    var header = new byte[12];
                    stream.Read(header, 0, 12);
                    Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(header, 0, 4));
                    Assert.Equal("WAVE", System.Text.Encoding.ASCII.GetString(header, 8, 4));
                }
            }
        }

        [Fact]
        public void EveryThemeSwatchHasItsBrushAndStoryboard()
        {
            string[] themes = Tags("Rectangle", "MouseLeftButtonDown", "rectangle_MouseLeftButtonDown");
            Assert.Equal(5, themes.Length);

            string[] keys = WindowResourceKeys();
            foreach (string theme in themes)
            {
                // A tag T needs resources keyed BL_T and AnimTWindow.
                Assert.Contains("BL_" + theme, keys);
                Assert.Contains("Anim" + theme + "Window", keys);
            }
            // The BL_Style default must be BL_ plus one of the swatch tags.
            Assert.Contains((string)Settings.Default.Properties["BL_Style"].DefaultValue, themes.Select(t => "BL_" + t));
        }

        [Fact]
        public void ResourcesTheCodeFindsByNameExist()
        {
            // Passes when all four names are among the window's resource keys; extra keys are
            // allowed.
            Assert.Subset(WindowResourceKeys().ToHashSet(), new[] { "OptionsOn", "Alarm", "SoundOn", "SoundOff" }.ToHashSet());

            XElement slider = Markup.Descendants(Wpf + "Slider").Single(e => (string)e.Attribute(X + "Name") == "ChargeSlider");
            Assert.Contains(slider.Descendants(Wpf + "ControlTemplate").Descendants(Wpf + "Border"),
                e => (string)e.Attribute(X + "Name") == "TrackBackground");
        }

        [Fact]
        public void DurationTagsConvertAndHoldTheDefault()
        {
            // Convert.ToInt16 throws on a non-numeric Tag and turns a missing one into 0.
            short[] minutes = Tags("RadioButton", "Loaded", "RadioButton_Loaded").Select(t => Convert.ToInt16(t)).ToArray();
            Assert.Equal(3, minutes.Length);
            Assert.Contains(Convert.ToInt16(Settings.Default.Properties["AlarmDuration"].DefaultValue), minutes);
        }
    }
}
