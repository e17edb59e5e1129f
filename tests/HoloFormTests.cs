/*
 * Tests HoloForm by reading and calling its private members through reflection, with the stub
 * device, sensors and dialogs standing in for the phone. Tests run one at a time because they
 * share the mouse pointer, the settings file on disk and Application.OpenForms. Each test gets a
 * new instance of this class: the constructor deletes the settings file before it makes the form,
 * so the form starts on its defaults. Dialogs that block the test thread are answered, in the
 * order queued by Answer, from a timer tick. Pixel checks read the back buffer of the stub Device
 * that Render drew into.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.WindowsMobile.DirectX;
using Microsoft.WindowsMobile.DirectX.Direct3D;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Diamond_Hologram_MD3DM.Tests
{
    /// <summary>
    /// One test a job, each on a HoloForm made as Program makes it. The form is never shown, so only
    /// the test renders it; dialogs are answered from a timer, as a user would.
    /// </summary>
    public class HoloFormTests : IDisposable
    {
        /// <summary>
        /// The settings file next to the assembly that holds HoloForm; CodeBase is a URI, so
        /// LocalPath turns it into a file path.
        /// </summary>
        private static readonly string settingsFile = Path.Combine(
            Path.GetDirectoryName(new Uri(typeof(HoloForm).Assembly.CodeBase).LocalPath), "Settings.xml");
        /// <summary>
        /// A misspelt name makes GetField or GetMethod return null, and the following GetValue or
        /// Invoke then throws NullReferenceException.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        private HoloForm form;
        private Queue<string> answers = new Queue<string>();
        private List<string> unexpected = new List<string>();
        /// <summary>
        /// A Windows Forms timer ticks through the message loop on the test thread, so it fires
        /// inside a modal dialog's own loop and during the DoEvents in the stub Present.
        /// </summary>
        private Timer dialogs = new Timer { Interval = 700 };

        /// <summary>
        /// The timer starts before the form is made, so any dialog the form opens while it starts
        /// can be answered.
        /// </summary>
        public HoloFormTests()
        {
            dialogs.Tick += AnswerDialog;
            dialogs.Start();
            File.Delete(settingsFile);
            form = new HoloForm();
        }

        /// <summary>
        /// The assertion comes last so that the timer, the form and the settings file are cleaned
        /// up even when it fails; xUnit reports an exception from Dispose as a failure of the test.
        /// </summary>
        public void Dispose()
        {
            dialogs.Dispose();
            form.Dispose();
            File.Delete(settingsFile);
            Assert.Empty(unexpected);
        }

        /// <summary>
        /// Answers are used in the order the dialogs open, one per dialog, so queue them in that
        /// order before the call that opens the first.
        /// </summary>
        private void Answer(params string[] texts)
        {
            foreach (string text in texts)
                answers.Enqueue(text);
        }

        /// <summary>
        /// The cast unboxes value-type fields, as in Get&lt;float&gt;("zoomValue") or
        /// Get&lt;bool&gt;("deviceLost").
        /// </summary>
        private T Get<T>(string field)
        {
            return (T)typeof(HoloForm).GetField(field, Private).GetValue(form);
        }

        /// <summary>
        /// An exception thrown by the called method reaches the test wrapped in a
        /// TargetInvocationException.
        /// </summary>
        private object Call(string method, params object[] args)
        {
            return typeof(HoloForm).GetMethod(method, Private).Invoke(form, args);
        }

        private AppSettings Settings
        {
            get { return Get<AppSettings>("appSettings"); }
        }

        /// <summary>
        /// Calls a click handler as its button would, with the form as sender, without the button
        /// being shown.
        /// </summary>
        private void Tap(string handler)
        {
            Call(handler, form, EventArgs.Empty);
        }

        /// <summary>
        /// Pixels of this colour in the frame that the device last drew.
        /// </summary>
        private int CountPixels(Color color)
        {
            // Fetched afresh on each call, since the stub device makes a new back buffer when it
            // is reset. Colours are compared by ToArgb because Color equality also compares names,
            // so Color.Red would not equal the same colour read back by GetPixel.
            Bitmap frame = (Bitmap)typeof(Device).GetField("backBuffer", Private).GetValue(Get<Device>("device"));
            int count = 0;
            for (int x = 0; x < frame.Width; x++)
                for (int y = 0; y < frame.Height; y++)
                    if (frame.GetPixel(x, y).ToArgb() == color.ToArgb())
                        count++;
            return count;
        }

        /// <summary>
        /// Answers the dialogs that open, in turn, as a user would: a button's text, or a file's path to
        /// open. A dialog with no answer left is closed with its first button, and fails the test.
        /// </summary>
        private void AnswerDialog(object sender, EventArgs e)
        {
            // Answers at most one dialog per tick: the loop returns after its click.
            foreach (Form dialog in Application.OpenForms)
            {
                // Skips the form under test and any hidden form.
                if (dialog is HoloForm || !dialog.Visible)
                    continue;
                string answer = answers.Count > 0 ? answers.Dequeue() : null;
                // An unexpected dialog is recorded by its title, and Dispose then fails the test.
                if (answer == null)
                    unexpected.Add(dialog.Text);
                foreach (Control control in dialog.Controls)
                {
                    ComboBox fileName = control as ComboBox;
                    // An answer containing "/" is taken as a path: it is typed into the file
                    // dialog's editable (DropDown) combo box before Open is clicked.
                    if (answer != null && answer.Contains("/") && fileName != null && fileName.DropDownStyle == ComboBoxStyle.DropDown)
                        fileName.Text = answer;
                }
                foreach (Control control in dialog.Controls)
                {
                    // With no answer, the first button in the dialog's Controls order is clicked;
                    // a path clicks Open; any other answer must equal a button's text exactly.
                    if (control is Button && (answer == null || control.Text == (answer.Contains("/") ? "Open" : answer)))
                    {
                        ((Button)control).PerformClick();
                        return;
                    }
                }
            }
        }

        private static string WriteImage(Color color, int size)
        {
            // The name carries colour and size, so each pair gets its own file and the same pair
            // overwrites it; the image is one solid colour, so CountPixels can find it after
            // drawing.
            string path = Path.Combine(Path.GetTempPath(), "hologram-" + color.Name + size + ".png");
            using (Bitmap image = new Bitmap(size, size))
            {
                using (Graphics g = Graphics.FromImage(image))
                    g.Clear(color);
                image.Save(path);
            }
            return path;
        }

        [Fact]
        public void StartsWithDefaultsPresetSpritesAndBuiltInTexture()
        {
            Assert.False(Settings.ReverseAxis);
            Assert.Equal(4, Settings.SmoothingValue);
            Assert.Equal(5, Settings.TiltDistance);
            Assert.False(Settings.UseRandomSprites);
            Assert.False(Settings.CustomTextureUsed);
            Assert.Equal(12, Settings.Positions.Length);
            Assert.Equal("red_target.png", Settings.TexturePaths[Settings.SelectedTextureIndex]);
            Assert.NotNull(Get<Texture>("mTexture"));
            Assert.Same(Get<Texture>("mTexture"), Get<My_Sprite>("sprite").MyTexture);
        }

        [Fact]
        public void RenderDrawsGridAndSpritesAndPresents()
        {
            // The grid's buffer has room past the lines that it fills. On the phone that memory is
            // undefined: here it holds magenta lines, which a frame must not draw.
            CustomVertex.PositionColored[] vertices = (CustomVertex.PositionColored[])((VertexBuffer)typeof(Grid)
                .GetField("vbGrid", Private).GetValue(Get<Grid>("grid"))).Lock(0, LockFlags.None);
            // The last four vertices make two lines at y 0.5: x is i % 2, so each pair runs from x
            // 0 to x 1. The stub's Lock hands out the buffer's own array, so these writes reach
            // what the grid draws.
            for (int i = vertices.Length - 4; i < vertices.Length; i++)
                vertices[i] = new CustomVertex.PositionColored(i % 2, 0.5f, 0, Color.Magenta.ToArgb());
            Call("Render");

            // Above zero only once Render has counted a frame and then stopped its timing.
            Assert.True(Get<FpsTimerTool>("fpsTimer").AverageFps > 0);
            Assert.True(CountPixels(Color.DarkGray) > 1000);
            Assert.True(CountPixels(Color.White) > 1000);
            Assert.Equal(0, CountPixels(Color.Magenta));
        }

        [Fact]
        public void TiltMovesTheEyeReversedByReverseAxisAndScaledByTiltDistance()
        {
            // Repeats the call SmoothingValue times at one pointer position and keeps the last
            // result; the test expects that by then readings from an earlier position no longer
            // weigh in.
            Func<Vector3> gravity = delegate
            {
                Vector3 v = new Vector3();
                for (int i = 0; i < Settings.SmoothingValue; i++)
                    v = (Vector3)Call("GetGravityVector");
                return v;
            };
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            // At the screen's centre the stub sensor gives (0, 0, -1), a phone lying flat, so the
            // eye is expected to have no sideways offset.
            Cursor.Position = new Point(screen.Width / 2, screen.Height / 2);
            Vector3 flat = gravity();
            Assert.Equal(0f, flat.X, 3);
            Assert.Equal(0f, flat.Y, 3);

            // Here the stub sensor gives x = (0.75W - 0.5W) / 0.5W = 0.5 and y = (0.25H - 0.5H) /
            // 0.5H = -0.5; the test expects the eye's X with the opposite sign to the sensor's and
            // its Y with the same sign.
            Cursor.Position = new Point(screen.Width * 3 / 4, screen.Height / 4);
            Vector3 tilted = gravity();
            Assert.True(tilted.X < -0.1f && tilted.Y < -0.1f);

            Settings.ReverseAxis = true;
            Vector3 reversed = gravity();
            Assert.Equal(-tilted.X, reversed.X, 3);
            Assert.Equal(-tilted.Y, reversed.Y, 3);

            Settings.TiltDistance = 10;
            // Doubling TiltDistance from 5 to 10 is expected to scale the offset by 1.5, not by 2.
            Assert.Equal(reversed.X * 1.5f, gravity().X, 3);
        }

        [Fact]
        public void NavigationWheelZoomsWithinZeroToOne()
        {
            // Control.OnMouseWheel is protected; invoking it raises the form's MouseWheel event,
            // to which the stub navigation sensor subscribes. A delta of 120 is one notch, and the
            // stub uses only its sign.
            MethodInfo wheel = typeof(Control).GetMethod("OnMouseWheel", Private);
            Action<int> turn = delegate(int delta)
            {
                wheel.Invoke(form, new object[] { new MouseEventArgs(MouseButtons.None, 0, 0, 0, delta) });
            };

            // A slow notch moves the zoom a little; quick ones move it fast, up to the ends.
            System.Threading.Thread.Sleep(100);
            // The stub times a notch from the one before, or from its own creation, so after the
            // 100 ms sleep this notch runs at most 0.25 / 0.1 = 2.5 turns a second; the five that
            // follow come within milliseconds, so far faster.
            turn(120);
            float zoom = Get<float>("zoomValue");
            Assert.True(zoom > 0f && zoom < 1f);
            for (int i = 0; i < 5; i++)
                turn(120);
            Assert.Equal(1f, Get<float>("zoomValue"));
            for (int i = 0; i < 5; i++)
                turn(-120);
            Assert.Equal(0f, Get<float>("zoomValue"));
        }

        [Fact]
        public void TapOpensThePanelFilledFromTheSettings()
        {
            // RandomSpriteCount 30 is expected to show as 20, and 2 as 5: assigning an
            // out-of-range Value to a NumericUpDown throws, so the count must be held within that
            // range first.
            Settings.ReverseAxis = true;
            Settings.RandomSpriteCount = 30;
            Call("OnClick", EventArgs.Empty);

            Assert.True(Get<Panel>("settingsPanel").Enabled);
            Assert.True(Get<CheckBox>("checkBox1").Checked);
            Assert.Equal(4, Get<TrackBar>("trackBar1").Value);
            Assert.Equal(5, Get<TrackBar>("trackBarVTS").Value);
            Assert.Equal(20m, Get<NumericUpDown>("nudSprites").Value);
            Assert.Same(Settings.TexturePaths, Get<ComboBox>("cbTextures").DataSource);
            Assert.Equal(6, Get<ComboBox>("cbTextures").SelectedIndex);
            Assert.StartsWith("Average FPS: ", Get<Label>("labelFPS").Text);

            Settings.RandomSpriteCount = 2;
            Call("OnClick", EventArgs.Empty);
            Assert.Equal(5m, Get<NumericUpDown>("nudSprites").Value);
        }

        [Fact]
        public void OkTakesThePanelValuesAndTheChosenTexture()
        {
            // Opens the panel so that its controls hold the current settings before the test
            // changes some of them.
            Call("OnClick", EventArgs.Empty);
            Texture before = Get<My_Sprite>("sprite").MyTexture;
            Get<CheckBox>("checkBox1").Checked = true;
            Get<TrackBar>("trackBar1").Value = 1;
            Get<TrackBar>("trackBarVTS").Value = 8;
            Get<CheckBox>("chbRandom").Checked = true;
            Get<NumericUpDown>("nudSprites").Value = 7;
            Get<ComboBox>("cbTextures").SelectedIndex = 2;
            Tap("btnOK_Click");

            Assert.True(Settings.ReverseAxis);
            Assert.Equal(1, Settings.SmoothingValue);
            Assert.Equal(8, Settings.TiltDistance);
            Assert.True(Settings.UseRandomSprites);
            Assert.Equal(7, Settings.Positions.Length);
            Assert.Equal(2, Settings.SelectedTextureIndex);
            // Choosing another texture is expected to load a new Texture and hand the same one to
            // the sprite.
            Assert.NotSame(before, Get<My_Sprite>("sprite").MyTexture);
            Assert.Same(Get<Texture>("mTexture"), Get<My_Sprite>("sprite").MyTexture);
            Assert.False(Get<Panel>("settingsPanel").Enabled);
        }

        [Fact]
        public void OkLoadsACustomTextureAndFallsBackFromAnUnreadableOne()
        {
            Call("OnClick", EventArgs.Empty);
            Get<CheckBox>("cbCustomTexture").Checked = true;
            Get<TextBox>("tbPath").Text = WriteImage(Color.Red, 16);
            Tap("btnOK_Click");
            Call("Render");
            Assert.True(Settings.CustomTextureUsed);
            Assert.True(CountPixels(Color.Red) > 100);

            string broken = Path.Combine(Path.GetTempPath(), "hologram-broken.png");
            // Text in a .png file makes the stub TextureLoader throw when Bitmap reads it; the
            // queued OK answers the error dialog that the test expects.
            File.WriteAllText(broken, "not an image");
            Get<TextBox>("tbPath").Text = broken;
            Answer("OK");
            Tap("btnOK_Click");
            Call("Render");
            Assert.False(Settings.CustomTextureUsed);
            Assert.False(Get<CheckBox>("cbCustomTexture").Checked);
            Assert.Equal(0, CountPixels(Color.Red));
        }

        [Fact]
        public void BrowseTakesASmallImageAndRefusesOneOver150KB()
        {
            Call("OnClick", EventArgs.Empty);
            Get<CheckBox>("cbCustomTexture").Checked = true;
            string big = Path.Combine(Path.GetTempPath(), "hologram-big.png");
            // 151 KB of zero bytes, just over the 150 KB limit; the test expects the size to be
            // refused before the file is read as an image.
            File.WriteAllBytes(big, new byte[151 * 1024]);
            // The big path answers the file dialog, OK the refusal, and Cancel a second file
            // dialog that the test expects to open after the refusal, leaving the path box empty.
            Answer(big, "OK", "Cancel");
            Tap("btnBrowse_Click");
            Assert.Equal("", Get<TextBox>("tbPath").Text);

            string small = WriteImage(Color.Blue, 20);
            Answer(small);
            Tap("btnBrowse_Click");
            Assert.Equal(small, Get<TextBox>("tbPath").Text);
            Assert.Equal(20, Get<PictureBox>("pictureBox1").Image.Width);
        }

        [Fact]
        public void ExitSavesTheSettingsThatTheNextStartReads()
        {
            Settings.TiltDistance = 9;
            Settings.ReverseAxis = true;
            // A running program has drawn a frame, so its window exists and Close reaches it.
            Call("Render");
            // Yes answers the dialog that the exit handler is expected to show before it saves and
            // closes.
            Answer("Yes");
            Tap("btnExit_Click");
            Assert.True(File.Exists(settingsFile));

            // A new form reads the file that the first one saved.
            form = new HoloForm();
            Assert.Equal(9, Settings.TiltDistance);
            Assert.True(Settings.ReverseAxis);

            // Malformed XML is expected to leave the defaults in place, with TiltDistance back at
            // 5.
            File.WriteAllText(settingsFile, "<Settings><TiltDistance>x");
            form = new HoloForm();
            Assert.Equal(5, Settings.TiltDistance);
        }

        [Fact]
        public void ResizeLosesTheDeviceAndTheNextFramesRecover()
        {
            Call("Render");
            object sprite = Get<My_Sprite>("sprite"), grid = Get<object>("grid");
            // A new client size makes the stub device throw DeviceLostException from its next
            // Present.
            form.Size = new Size(form.Width + 40, form.Height - 40);

            Call("Render");
            Assert.True(Get<bool>("deviceLost"));
            // The test expects this frame to reset the device and make a new sprite and grid, and
            // to draw the grid again.
            Call("Render");
            Assert.False(Get<bool>("deviceLost"));
            Assert.NotSame(sprite, Get<My_Sprite>("sprite"));
            Assert.NotSame(grid, Get<object>("grid"));
            Assert.True(CountPixels(Color.DarkGray) > 1000);
        }
    }
}
