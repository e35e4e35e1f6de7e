/*
 * These tests check that option changes in MainForm reach the saved settings at once, without
 * closing the form. The window bounds are saved on close, and a new MainForm built from the loaded
 * settings shows the same choices. A settings file that cannot be read falls back to the defaults.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace PdfPrint.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void OptionsAreSavedAtOnceAndComeBackAtTheNextStart()
        {
            using (var s = new Scratch())
                Gui.Run(async () =>
                {
                    var f = new MainForm(Settings.Load(), new string[0]);
                    f.Show();
                    await Gui.Until(() => Gui.Get<ComboBox>(f, "cboPaper").SelectedItem is PaperItem);
                    Gui.Get<NumericUpDown>(f, "numCopies").Value = 3;
                    // Index 1 of rbColor is gray, index 2 of rbDuplex is short-edge duplex, and
                    // index 1 of rbSize is actual size, which sets Fit to false.
                    Gui.Get<RadioButton[]>(f, "rbColor")[1].Checked = true;
                    Gui.Get<RadioButton[]>(f, "rbDuplex")[2].Checked = true;
                    Gui.Get<RadioButton[]>(f, "rbSize")[1].Checked = true;
                    // The settings are loaded while the form is still open, so this proves that
                    // each change is written as soon as it is made.
                    var saved = Settings.Load();
                    Assert.Equal(new object[] { 3, true, DuplexMode.Short, false }, new object[] { saved.Copies, saved.Gray, saved.Duplex, saved.Fit });
                    Assert.Equal("3부 · 1부씩 묶어서 · 흑백 · 양면 (짧은 쪽) · 실제 크기", saved.Summary());

                    f.Bounds = new System.Drawing.Rectangle(40, 30, 760, 650);
                    // Closing the form is what stores the bounds; the assertion that follows reads
                    // them back.
                    f.Close();
                    saved = Settings.Load();
                    Assert.Equal(new[] { 40, 30, 760, 650 }, new[] { saved.WinX, saved.WinY, saved.WinW, saved.WinH });

                    using (var g = new MainForm(saved, new string[0]))
                    {
                        Assert.Equal(3, Gui.Get<NumericUpDown>(g, "numCopies").Value);
                        Assert.True(Gui.Get<RadioButton[]>(g, "rbDuplex")[2].Checked);
                        Assert.True(Gui.Get<RadioButton[]>(g, "rbSize")[1].Checked);
                    }
                });
        }

        [Fact]
        public void ADamagedSettingsFileStartsFromTheDefaults()
        {
            using (var s = new Scratch())
            {
                // The XML is cut off mid-element, so loading must not throw and must return
                // defaults: 1 copy, colour, single-sided, fit to paper.
                File.WriteAllText(Path.Combine(AppInfo.DataDir, "settings.xml"), "<Settings><Copies>x");
                var d = Settings.Load();
                Assert.Equal("1부 · 컬러 · 단면 · 용지에 맞춤", d.Summary());
            }
        }
    }
}
