/*
 * Renders a Direct3D Mobile scene of a grid and textured sprites. The sprites sit at positions
 * held in an AppSettings object. The camera and an off-centre projection are shifted by a smoothed
 * accelerometer reading, and the navigation sensor's rotation events drive a zoom value. The
 * constructor builds the controls, creates the device, loads Settings.xml from beside the
 * executable, builds the texture and scene objects, then starts the sensors. OnPaint renders and
 * invalidates again, so frames repeat; a failed Present marks the device lost, and the next frame
 * tries to reset it. Tapping the form opens a settings panel filled from appSettings, OK writes
 * the panel back and swaps the sprite texture, and closing the form saves the settings.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Microsoft.WindowsMobile.DirectX;
using Microsoft.WindowsMobile.DirectX.Direct3D;

using Sensors;
using System.Xml.Serialization;
using System.IO;
using System.Reflection;
using System.ComponentModel;

namespace Diamond_Hologram_MD3DM
{
    public class HoloForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Passed to SetSpriteLocations, Grid and My_Sprite, so the stored positions, the grid and
        /// the sprites share one depth.
        /// </summary>
        private static readonly float viewDepth = 6.0f; //Distance in meters of the sprites                
        /// <summary>
        /// zoomValue is clamped to the range from zoomMin to zoomMax, here 0 to 1.
        /// </summary>
        private static readonly float zoomMax = 1.0f;
        private static readonly float zoomMin = 0.0f;

        //Attributes for graphics
        private Device device = null;

        private Grid grid = null;
        private My_Sprite sprite = null;
        /// <summary>
        /// Most recently loaded texture. While the settings panel is open it can hold a preview
        /// that differs from sprite.MyTexture until OK hands it over.
        /// </summary>
        private Microsoft.WindowsMobile.DirectX.Direct3D.Texture mTexture = null;
        /// <summary>
        /// Width divided by height, set before LoadConfigSettings because SetSpriteLocations and
        /// the projection both read it; a 480 by 640 form gives 0.75.
        /// </summary>
        float viewAspect;
        /// <summary>
        /// Kept so AttemptRecovery can call Reset with the same parameters used at creation.
        /// </summary>
        PresentParameters pres;
        /// <summary>
        /// Read by grid.Draw and sprite.DrawLine or DrawDisc each frame and changed only by the
        /// rotation handler.
        /// </summary>
        float zoomValue;

        //Attributes for sensors
        private HTCGSensor myGSensor = null;

        private HTCNavSensor myNavSensor = null;
        FpsTimerTool fpsTimer;
        /// <summary>
        /// One filter per axis, sized by SmoothingValue. btnOK_Click replaces both with new
        /// instances so that a changed value takes effect.
        /// </summary>
        MovingAverageCalculator xMAC = null;
        MovingAverageCalculator yMAC = null;
        /// <summary>
        /// Recomputed at the start of every frame, before SetupMatrices reads it.
        /// </summary>
        Vector3 gVector;

        /// <summary>
        /// Stops a nested Render from drawing while a scene is still between BeginScene and
        /// EndScene.
        /// </summary>
        private bool isRendering;
        /// <summary>
        /// Set when Present throws DeviceLostException, cleared only after a successful Reset.
        /// </summary>
        private bool deviceLost;

        private AppSettings appSettings;

        //Attributes for the settings panel
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Panel settingsPanel;
        private System.Windows.Forms.CheckBox checkBox1;
        private System.Windows.Forms.TrackBar trackBar1;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button btnExit;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TrackBar trackBarVTS;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.ComboBox cbTextures;
        private System.Windows.Forms.TextBox tbPath;
        private System.Windows.Forms.Button btnBrowse;
        private System.Windows.Forms.CheckBox cbCustomTexture;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.NumericUpDown nudSprites;
        private System.Windows.Forms.CheckBox chbRandom;
        private System.Windows.Forms.Label labelFPS;

        /// <summary>
        /// Loads the stored settings from the xml file.
        /// If there is an error, create a new settings object  
        /// </summary>
        protected void LoadConfigSettings()
        {
            // Starts as null so the finally block closes the reader only if the file was actually
            // opened.
            TextReader reader = null;
            try
            {
                // The settings file sits next to the executable; CodeBase gives the assembly's
                // location as a URI, so the directory is taken from its local path.
                string codeBase = Assembly.GetExecutingAssembly().GetName().CodeBase;
                // CodeBase is a URI string, so it is parsed and its LocalPath used to get a
                // file-system directory.
                string dirName = Path.GetDirectoryName(new Uri(codeBase).LocalPath);

                reader = new StreamReader(dirName + "\\Settings.xml");
                XmlSerializer serializer = new XmlSerializer(typeof(AppSettings));
                appSettings = (AppSettings)serializer.Deserialize(reader);
                // Placement needs viewAspect, which is why InitializeGraphics computes the aspect
                // before calling this method.
                appSettings.SetSpriteLocations(viewDepth, viewAspect);
            }
            catch
            {
                // Any failure, such as a missing file or XML that does not match AppSettings,
                // falls back to a default object that still gets sprite positions.
                appSettings = new AppSettings();
                appSettings.SetSpriteLocations(viewDepth, viewAspect);
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
        }

        /// <summary>
        /// Save the appSettings object to xml
        /// </summary>
        protected void SaveConfigSettings()
        {
            TextWriter writer = null;
            try
            {
                string codeBase = Assembly.GetExecutingAssembly().GetName().CodeBase;
                string dirName = Path.GetDirectoryName(new Uri(codeBase).LocalPath);

                // StreamWriter replaces any existing Settings.xml with the current appSettings.
                writer = new StreamWriter(dirName + "\\Settings.xml");
                XmlSerializer serializer = new XmlSerializer(typeof(AppSettings));
                serializer.Serialize(writer, appSettings);
            }
            catch
            {
                // The failure is only reported; the caller carries on, so the form still closes.
                MessageBox.Show("Configuration settings could not be saved");
            }
            finally
            {
                if (writer != null)
                    writer.Close();
            }
        }

        /// <summary>
        /// Initializes the device and various parameters
        /// </summary>
        /// <returns></returns>
        protected bool InitializeGraphics()
        {
            // The cast makes the division floating-point; integer division would drop the
            // fraction, so 480 by 640 would give 0.
            viewAspect = (float)this.Width / this.Height;

            //Configure presentation parameters for the current device
            pres = new PresentParameters();
            pres.Windowed = true;
            pres.BackBufferWidth = this.Width;
            pres.BackBufferHeight = this.Height;
            // Discard is enough because every frame clears the whole back buffer before drawing.
            pres.SwapEffect = SwapEffect.Discard;
            pres.EnableAutoDepthStencil = true;
            // The automatic depth buffer backs the ZBufferEnable render state set in SetupDevice.
            pres.AutoDepthStencilFormat = DepthFormat.D24S8;

            // Starts at zoomMin, so the first frames draw with zoom 0 until the navigation sensor
            // reports rotation.
            zoomValue = zoomMin; //Default zoom value, 
            //Initialize the device
            device = new Microsoft.WindowsMobile.DirectX.Direct3D.Device(0, DeviceType.Default, this, CreateFlags.None, pres);

            // Both handlers are attached before any frame is drawn, so a loss or reset during
            // rendering disposes or rebuilds the scene objects.
            device.DeviceReset += new EventHandler(OnDeviceReset);
            device.DeviceLost += new EventHandler(OnDeviceLost);

            //Load the stored settings from the xml file  
            LoadConfigSettings();

            // Must follow LoadConfigSettings because texture choice comes from appSettings.
            SetupDevice();
            isRendering = false;
            return true;
        }

        /// <summary>
        /// Completes the setup of the graphics device based on the stored settings
        /// </summary>
        protected void SetupDevice()
        {
            // The custom file is used only when the flag is set and the path is non-empty;
            // otherwise the built-in texture at SelectedTextureIndex is used.
            if (appSettings.CustomTextureUsed && appSettings.CustomTexturePath != string.Empty)
            {
                try
                {
                    mTexture = TextureLoader.FromFile(device, appSettings.CustomTexturePath);
                }
                catch
                {
                    MessageBox.Show("Could not load custom texture", "Error");
                    // Clearing the flag here changes appSettings, so the fallback to a built-in
                    // texture is also what gets saved on close.
                    appSettings.CustomTextureUsed = false;
                    // The resource name is the namespace prefix plus the TexturePaths entry at
                    // SelectedTextureIndex.
                    mTexture = TextureLoader.FromStream(device, Assembly.GetExecutingAssembly().GetManifestResourceStream("Diamond_Hologram_MD3DM.Resources." + appSettings.TexturePaths[appSettings.SelectedTextureIndex]));
                }
            }
            else
            {
                mTexture = TextureLoader.FromStream(device, Assembly.GetExecutingAssembly().GetManifestResourceStream("Diamond_Hologram_MD3DM.Resources." + appSettings.TexturePaths[appSettings.SelectedTextureIndex]));
            }
            // The grid and sprite are built fresh on every call, which is how a device reset
            // rebuilds them after OnDeviceLost disposed them.
            grid = new Grid(device, this.Width, this.Height, viewDepth, 15, Color.DarkGray);
            sprite = new My_Sprite(device, 0.06f, viewDepth, mTexture);
            fpsTimer = new FpsTimerTool(device);
            // No culling keeps back-facing geometry visible. With lighting off, vertex diffuse
            // colours are used directly, and alpha blending mixes each pixel by its source alpha.
            device.RenderState.CullMode = Cull.None;
            device.RenderState.ZBufferEnable = true;
            device.RenderState.Lighting = false;
            device.RenderState.SourceBlend = Blend.SourceAlpha;
            device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
            device.RenderState.AlphaBlendEnable = true;
            device.RenderState.TexturePerspective = true;
            // Colour is the diffuse colour times the texture colour, but alpha comes from the
            // diffuse colour alone, so transparency follows the vertex colour rather than the
            // texture.
            device.TextureState[0].ColorOperation = TextureOperation.Modulate;
            device.TextureState[0].ColorArgument1 = TextureArgument.Diffuse;
            device.TextureState[0].ColorArgument2 = TextureArgument.TextureColor;
            device.TextureState[0].AlphaOperation = TextureOperation.SelectArg1;
            device.TextureState[0].AlphaArgument1 = TextureArgument.Diffuse;
        }

        /// <summary>
        /// Initializes sensors used in this program
        /// </summary>
        private void InitializeSensors()
        {
            myGSensor = new HTCGSensor();
            myNavSensor = new HTCNavSensor(this);
            gVector = new Vector3(0, 0, 0);

            // Rotation events are the only thing that changes zoomValue.
            myNavSensor.Rotated += new NavSensorMoveHandler(myNavSensor_Rotated);

            // Reads appSettings, so this must run after InitializeGraphics has loaded the
            // settings.
            xMAC = new MovingAverageCalculator(appSettings.SmoothingValue);
            yMAC = new MovingAverageCalculator(appSettings.SmoothingValue);
        }

        /// <summary>
        /// Destroy the sensors used in this application
        /// </summary>
        private void DestroySensors()
        {
            if (myGSensor != null)
                myGSensor.Dispose();
            if (myNavSensor != null)
                myNavSensor.Dispose();
        }

        /// <summary>
        /// Reads the device's g sensor and returns a vector that can be used to offset the 
        /// sprites to provide an interesting, non-hardware perspective
        /// </summary>
        /// <returns></returns>
        private Vector3 GetGravityVector()
        {
            // NaN components are set to zero so they cannot spread into the view and projection
            // matrices.
            Sensors.GVector gSensorVector = myGSensor.GetGVector().Normalize();
            if (float.IsNaN((float)gSensorVector.X))
                gSensorVector.X = 0.0f;
            if (float.IsNaN((float)gSensorVector.Y))
                gSensorVector.Y = 0.0f;
            Vector3 returnVector = new Vector3();
            // ReverseAxis flips the sign of both axes before filtering. The filtered value is then
            // divided by 2 minus 0.1 times TiltDistance, so with TiltDistance 0 a filtered 0.5
            // becomes 0.25, and with 10 it stays 0.5.
            if (appSettings.ReverseAxis)
            {
                returnVector.X = xMAC.NextValue((float)gSensorVector.X) / (2.0f - 0.1f * appSettings.TiltDistance);
                returnVector.Y = yMAC.NextValue((float)-gSensorVector.Y) / (2.0f - 0.1f * appSettings.TiltDistance);
            }
            else
            {
                returnVector.X = xMAC.NextValue((float)-gSensorVector.X) / (2.0f - 0.1f * appSettings.TiltDistance);
                returnVector.Y = yMAC.NextValue((float)gSensorVector.Y) / (2.0f - 0.1f * appSettings.TiltDistance);
            }
            // Only X and Y shift the camera; depth stays fixed.
            returnVector.Z = 0.0f;
            return returnVector;
        }

        /// <summary>
        /// Called when the rotation sensor detect rotation and alters
        /// the zoomValue which, in turn, affects the rendering process
        /// </summary>
        private void myNavSensor_Rotated(double rotationsPerSecond, double radialDelta)
        {
            // Each event adds 1 percent of the rotation rate, so 5 rotations per second adds 0.05
            // and reverse rotation subtracts. The result is then clamped into zoomMin to zoomMax.
            zoomValue += (float)rotationsPerSecond * 0.01f;
            if (zoomValue > zoomMax)
                zoomValue = zoomMax;
            else if (zoomValue < zoomMin)
                zoomValue = zoomMin;
        }

        /// <summary>
        /// Renders the grid and star sprites
        /// </summary>
        protected void Render()
        {
            fpsTimer.StartFrame();
            // A lost device gets one recovery attempt per frame. If it is still lost, the frame is
            // skipped and the next paint tries again.
            if (deviceLost)
                AttemptRecovery();
            if (deviceLost)
                return;
            if (isRendering)
                return;
            isRendering = true;

            device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, Color.Black, 1.0f, 0);
            device.BeginScene();
            
            // The gravity vector must be read before SetupMatrices, which builds the view and
            // projection from it.
            gVector = GetGravityVector();
            SetupMatrices();
            SetupFog();

                // Order matters here. The grid and connecting lines draw untextured, the texture
                // is bound only for the discs, and it is unbound afterwards so the next frame's
                // grid and lines draw untextured again.
                grid.Draw(zoomValue);                               
                for (int i = 0; i < appSettings.Positions.Length; i++)
                {
                    sprite.DrawLine(appSettings.Positions[i], zoomValue);
                }
                device.SetTexture(0, sprite.MyTexture);
                for (int i = 0; i < appSettings.Positions.Length; i++)
                {
                    sprite.DrawDisc(appSettings.Positions[i], zoomValue);
                }
                device.SetTexture(0, null);
            
            device.EndScene();
            isRendering = false;
            // Present is where a lost device shows up; the flag makes the next Render try recovery
            // before drawing.
            try
            {
                device.Present();
            }
            catch (DeviceLostException e)
            {
                deviceLost = true;
            }
            fpsTimer.StopFrame();
        }

        /// <summary>
        /// Attempts to restore a lost device
        /// </summary>
        protected void AttemptRecovery()
        {
            try
            {
                // TestCooperativeLevel throws DeviceLostException while the device cannot be reset
                // yet, and DeviceNotResetException once Reset may be called.
                device.TestCooperativeLevel();
            }
            catch (DeviceLostException e)
            {
                //Device cound not be reset, so wait and try next time
            }
            catch (DeviceNotResetException e)
            {
                try
                {
                    // A successful Reset raises DeviceReset, and OnDeviceReset calls SetupDevice
                    // to rebuild the texture, grid, sprite and render states.
                    device.Reset(pres);
                    deviceLost = false;
                }
                catch (DeviceLostException f)
                {
                    //For whatever reason we have lost the device again,
                    //so just keep waiting until we can reset it.
                }
            }
        }

        /// <summary>
        /// Moves the camera, based on the accelerometer vector
        /// </summary>
        protected void SetupMatrices()
        {
            // Eye
            device.Transform.View = Matrix.LookAtLH(new Vector3(gVector.X, gVector.Y, -0.5f),
                // Look at
                new Vector3(gVector.X, gVector.Y, 10f), new Vector3(0.0f, 1.0f, 0.0f));

            // The 0.05 value controls how sensitive the perspective offset is to small movements   
            float nearbyOffset = 0.05f;

            // The eye moves by gVector while the frustum window moves the opposite way by the same
            // amount. As a result, the rectangle 0.5 units ahead of the eye, from -0.5 times
            // aspect to 0.5 times aspect wide and -0.5 to 0.5 high, stays fixed in the world like
            // a window. The near-plane values are that rectangle scaled by 0.05 over 0.5; with
            // aspect 0.75 and X offset 0.1, left is -0.0475 and right 0.0275.
            device.Transform.Projection = Matrix.PerspectiveOffCenterLH(
                 nearbyOffset * (-0.5f * viewAspect - gVector.X) / 0.5f,
                 nearbyOffset * (0.5f * viewAspect - gVector.X) / 0.5f,
                 nearbyOffset * (-0.5f - gVector.Y) / 0.5f, nearbyOffset
                 * (0.5f - gVector.Y) / 0.5f, nearbyOffset, 100.0f);
           
        }

        protected void SetupFog()
        {
            // Color the fog black to contrast with the stars
            device.RenderState.FogColor = Color.Black;

            // Specify that we want linear fog from the current FOG_START
            // to FOG_END
            device.RenderState.FogVertexMode = FogMode.Linear;
            // Geometry fades linearly from 1.5 to 3.0 units away and is fully black beyond,
            // matching the black clear colour.
            device.RenderState.FogStart = 1.5f;
            device.RenderState.FogEnd = 3.0f;

            device.RenderState.FogEnable = true;
        }

        /// <summary>
        /// Invalidate queues another paint after each frame, which keeps rendering continuous.
        /// Exceptions are caught so they do not leave this handler.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            try
            {
                Render();
                this.Invalidate();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Render clears the whole target itself, so skipping the default background paint avoids a
        /// second fill.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            //Do nothing to prevent flickering in the GUI
        }

        public HoloForm()
        {
            // The order is fixed: controls first, then the device and settings, then the sensors,
            // whose filters read appSettings.SmoothingValue.
            InitializeComponent();
            settingsPanel.Visible = false;
            settingsPanel.Enabled = false;
            InitializeGraphics();
            InitializeSensors();
        }

        #region SettingsPanel      

        /// <summary>
        /// Fills the panel from appSettings. RandomSpriteCount is clamped to the NumericUpDown
        /// range of 5 to 20, so a stored 30 shows as 20.
        /// </summary>
        private void HoloForm_Click(object sender, EventArgs e)
        {
            this.checkBox1.Checked = appSettings.ReverseAxis;
            this.trackBar1.Value = appSettings.SmoothingValue;
            this.trackBarVTS.Value = appSettings.TiltDistance;
            this.labelFPS.Text = "Average FPS: " + Math.Round(fpsTimer.AverageFps, 2).ToString();
            chbRandom.Checked = appSettings.UseRandomSprites;            
            if (appSettings.RandomSpriteCount > nudSprites.Maximum)
                this.nudSprites.Value = nudSprites.Maximum;
            else if (appSettings.RandomSpriteCount < nudSprites.Minimum)
                this.nudSprites.Value = nudSprites.Minimum;
            else
                this.nudSprites.Value = appSettings.RandomSpriteCount;
            tbPath.Text = appSettings.CustomTexturePath;
            cbCustomTexture.Checked = appSettings.CustomTextureUsed;
            // Setting SelectedIndex raises SelectedIndexChanged, which also refreshes the preview
            // image.
            cbTextures.DataSource = appSettings.TexturePaths;
            cbTextures.SelectedIndex = appSettings.SelectedTextureIndex;
            if (cbCustomTexture.Checked)
            {
                btnBrowse.Enabled = true;
                tbPath.Enabled = true;
                cbTextures.Enabled = false;
            }
            else
            {
                btnBrowse.Enabled = false;
                tbPath.Enabled = false;
                cbTextures.Enabled = true;
            }
            // A texture that an earlier tap loaded, and that no OK gave to the sprite, is released.
            if (mTexture != sprite.MyTexture)
                mTexture.Dispose();
            // The bitmap is copied so the file-backed one can be disposed at once while the
            // preview keeps its copy.
            if (cbCustomTexture.Checked == true && tbPath.Text != string.Empty)
            {
                try
                {
                    mTexture = TextureLoader.FromFile(device, tbPath.Text);
                    using (Bitmap image = new Bitmap(appSettings.CustomTexturePath))
                        pictureBox1.Image = new Bitmap(image);

                }
                catch 
                {
                    // On failure the custom option is unticked and the path cleared, and the
                    // built-in texture selected in the combo box is loaded and previewed instead.
                    MessageBox.Show("Cannot load custom texture");
                    cbCustomTexture.Checked = false;
                    tbPath.Text = string.Empty;
                                    
                    mTexture = TextureLoader.FromStream(device, Assembly.GetExecutingAssembly().GetManifestResourceStream("Diamond_Hologram_MD3DM.Resources." + appSettings.TexturePaths[cbTextures.SelectedIndex]));
                    pictureBox1.Image = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("Diamond_Hologram_MD3DM.Resources." + appSettings.TexturePaths[cbTextures.SelectedIndex]));
                }
            }
            else
            {
                mTexture = TextureLoader.FromStream(device, Assembly.GetExecutingAssembly().GetManifestResourceStream("Diamond_Hologram_MD3DM.Resources." + appSettings.TexturePaths[cbTextures.SelectedIndex]));
                                    // Reached also when custom is ticked but the path is empty;
                                    // unticking it keeps the panel consistent with the built-in
                                    // texture just loaded.
                                    cbCustomTexture.Checked = false;
                
                pictureBox1.Image = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("Diamond_Hologram_MD3DM.Resources." + appSettings.TexturePaths[cbTextures.SelectedIndex]));
            }
            settingsPanel.Enabled = true;
            settingsPanel.Visible = true;
        }

        private void DisposeGraphics()
        {
            if(device != null)
            {
                device.Dispose();                
            }            
        }

        /// <summary>
        /// Only the grid and sprite are released here; SetupDevice recreates them when the device
        /// is reset.
        /// </summary>
        protected void OnDeviceLost(object sender, EventArgs e)
        {
            if (sprite != null)
                sprite.Dispose();
            if (grid != null)
                grid.Dispose();
        }
		
        protected void OnDeviceReset(object sender, EventArgs e)
        {
            //Device reset recreate all resources in this listener            
            SetupDevice();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            appSettings.ReverseAxis = checkBox1.Checked;
            appSettings.SmoothingValue = trackBar1.Value;
            // New filter instances are created so that a changed smoothing value applies to the
            // next readings.
            xMAC = new MovingAverageCalculator(appSettings.SmoothingValue);
            yMAC = new MovingAverageCalculator(appSettings.SmoothingValue);
            appSettings.TiltDistance = trackBarVTS.Value;
            appSettings.UseRandomSprites = chbRandom.Checked;
            appSettings.RandomSpriteCount = (int)nudSprites.Value;
            // Called after UseRandomSprites and RandomSpriteCount are written, so the new
            // positions reflect the values just chosen.
            appSettings.SetSpriteLocations(viewDepth, viewAspect);
            appSettings.SelectedTextureIndex = cbTextures.SelectedIndex;
            appSettings.CustomTexturePath = tbPath.Text;
            appSettings.CustomTextureUsed = cbCustomTexture.Checked;
            // The texture that the tap loaded is released; OK loads the chosen one again.
            if (mTexture != sprite.MyTexture)
                mTexture.Dispose();
            if (cbCustomTexture.Checked == true && tbPath.Text != string.Empty)
            {   
                try
                {
                    mTexture = TextureLoader.FromFile(device, tbPath.Text);
                }
                catch
                {
                    MessageBox.Show("Cannot load texture");
                    cbCustomTexture.Checked = false;
                    // The flag is cleared in both the checkbox and the settings, so a file that
                    // failed to load is not tried again after restart.
                    appSettings.CustomTextureUsed = false;
                    mTexture = TextureLoader.FromStream(device, Assembly.GetExecutingAssembly().GetManifestResourceStream("Diamond_Hologram_MD3DM.Resources." + appSettings.TexturePaths[cbTextures.SelectedIndex]));
                }
            }
            else
            {
                mTexture = TextureLoader.FromStream(device, Assembly.GetExecutingAssembly().GetManifestResourceStream("Diamond_Hologram_MD3DM.Resources." + appSettings.TexturePaths[cbTextures.SelectedIndex]));
            }
            // Only the texture is swapped, and the old one released; the sprite object is not
            // recreated.
            sprite.MyTexture.Dispose();
            // From here on the sprite draws with the texture chosen in the panel.
            sprite.MyTexture = mTexture;
            settingsPanel.Enabled = false;
            settingsPanel.Visible = false;
        }

        /// <summary>
        /// On Yes, the sensors and device are released before Close, and Close raises Closing,
        /// which saves the settings.
        /// </summary>
        private void btnExit_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("Would you like to Exit the Hologram?", "Hologram", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
            {
                DestroySensors();
                DisposeGraphics();
                this.Close();
            }
        }

        /// <summary>
        /// Only the preview changes; the rendered texture changes when OK is pressed.
        /// </summary>
        private void cbTextures_SelectedIndexChanged(object sender, EventArgs e)
        {            
            pictureBox1.Image = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("Diamond_Hologram_MD3DM.Resources." + appSettings.TexturePaths[cbTextures.SelectedIndex]));
        }

        /// <summary>
        /// Browsing is enabled only for custom textures, and the combo box only for built-in ones.
        /// </summary>
        private void cbCustomTexture_CheckStateChanged(object sender, EventArgs e)
        {
            if (cbCustomTexture.Checked == true)
            {
                cbTextures.Enabled = false;                
                btnBrowse.Enabled = true;
            }
            else
            {
                cbTextures.Enabled = true;                
                btnBrowse.Enabled = false;
            }
            try
            {
                // Shows the custom file when one is set, otherwise the built-in texture selected
                // in the combo box.
                if (cbCustomTexture.Checked == true && tbPath.Text != string.Empty)
                    using (Bitmap image = new Bitmap(tbPath.Text))
                        pictureBox1.Image = new Bitmap(image);
                else                
                    pictureBox1.Image = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("Diamond_Hologram_MD3DM.Resources." + appSettings.TexturePaths[cbTextures.SelectedIndex]));                
                
            }
            catch
            {
                MessageBox.Show("Could not display image of previously selected custom texture. Please reselect the image.", "Error");                
                // With the path cleared, a later OK takes the built-in branch instead of retrying
                // the file.
                tbPath.Text = string.Empty;
            }            
        }

        /// <summary>
        /// The dialog reopens as long as the chosen file exceeds 150 KB, which is 153600 bytes.
        /// Cancelling leaves the path unchanged and ends the loop.
        /// </summary>
        private void btnBrowse_Click(object sender, EventArgs e)
        {            
            openFileDialog1.Filter = "Image Files (JPEG,BMP,PNG)|*.jpg;*.jpeg;*.bmp;*.png";
            try
            {
                bool browseAgain;
                do
                {
                    browseAgain = false;
                    if (openFileDialog1.ShowDialog() == DialogResult.OK)
                    {
                        System.IO.FileInfo myFileInfo = new System.IO.FileInfo(openFileDialog1.FileName);
                        long fileSize = myFileInfo.Length;
                        if (fileSize > 150 * 1024)
                        {
                            // The size is shown in whole kilobytes by integer division, so 160000
                            // bytes prints as 156kb.
                            MessageBox.Show("The selected image size (" + (fileSize / 1024).ToString() + "kb) is too big to be loaded. Please select an image less than 150kb.", "Size Restriction");
                            browseAgain = true;
                        }
                        else
                        {
                            using (Bitmap image = new Bitmap(openFileDialog1.FileName))
                                pictureBox1.Image = new Bitmap(image);
                            tbPath.Text = openFileDialog1.FileName;
                        }
                    }
                }
                while (browseAgain);
            }
            catch
            {
                MessageBox.Show("Cannot display selected image", "Error");
                // Unticking raises CheckStateChanged, which re-enables the combo box and previews
                // the built-in texture.
                cbCustomTexture.Checked = false;
            }
            finally
            {
                // Enable states are resynced whether the browse succeeded, was cancelled or
                // failed.
                if (cbCustomTexture.Checked == true)
                {
                    btnBrowse.Enabled = true;
                    tbPath.Enabled = true;
                    cbTextures.Enabled = false;
                }
                else 
                {
                    btnBrowse.Enabled = false;
                    tbPath.Enabled = false;
                    cbTextures.Enabled = true;
                }

                settingsPanel.Visible = false;
                settingsPanel.Visible = true;
            }
        }

        /// <summary>
        /// The sprite count can be changed only while random sprites are ticked.
        /// </summary>
        private void chbRandom_CheckStateChanged(object sender, EventArgs e)
        {
            if (chbRandom.Checked)
                nudSprites.Enabled = true;
            else
                nudSprites.Enabled = false;
        }

        /// <summary>
        /// Any way the form closes writes the current appSettings back to Settings.xml.
        /// </summary>
        private void HoloForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            SaveConfigSettings();
        }
        #endregion        

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The Smoothness track bar's Minimum of 1 and the sprite count range of 5 to 20 set here
        /// bound the values OK writes into appSettings.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(HoloForm));
            this.settingsPanel = new System.Windows.Forms.Panel();
            this.labelFPS = new System.Windows.Forms.Label();
            this.chbRandom = new System.Windows.Forms.CheckBox();
            this.nudSprites = new System.Windows.Forms.NumericUpDown();
            this.tbPath = new System.Windows.Forms.TextBox();
            this.btnBrowse = new System.Windows.Forms.Button();
            this.cbCustomTexture = new System.Windows.Forms.CheckBox();
            this.cbTextures = new System.Windows.Forms.ComboBox();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.trackBarVTS = new System.Windows.Forms.TrackBar();
            this.label2 = new System.Windows.Forms.Label();
            this.btnExit = new System.Windows.Forms.Button();
            this.trackBar1 = new System.Windows.Forms.TrackBar();
            this.label1 = new System.Windows.Forms.Label();
            this.btnOK = new System.Windows.Forms.Button();
            this.checkBox1 = new System.Windows.Forms.CheckBox();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.settingsPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // settingsPanel
            // 
            this.settingsPanel.BackColor = System.Drawing.SystemColors.WindowFrame;
            this.settingsPanel.Controls.Add(this.labelFPS);
            this.settingsPanel.Controls.Add(this.chbRandom);
            this.settingsPanel.Controls.Add(this.nudSprites);
            this.settingsPanel.Controls.Add(this.tbPath);
            this.settingsPanel.Controls.Add(this.btnBrowse);
            this.settingsPanel.Controls.Add(this.cbCustomTexture);
            this.settingsPanel.Controls.Add(this.cbTextures);
            this.settingsPanel.Controls.Add(this.pictureBox1);
            this.settingsPanel.Controls.Add(this.trackBarVTS);
            this.settingsPanel.Controls.Add(this.label2);
            this.settingsPanel.Controls.Add(this.btnExit);
            this.settingsPanel.Controls.Add(this.trackBar1);
            this.settingsPanel.Controls.Add(this.label1);
            this.settingsPanel.Controls.Add(this.btnOK);
            this.settingsPanel.Controls.Add(this.checkBox1);
            this.settingsPanel.Location = new System.Drawing.Point(20, 13);
            this.settingsPanel.Name = "settingsPanel";
            this.settingsPanel.Size = new System.Drawing.Size(441, 563);
            // 
            // labelFPS
            // 
            this.labelFPS.Font = new System.Drawing.Font("Tahoma", 7F, System.Drawing.FontStyle.Regular);
            this.labelFPS.ForeColor = System.Drawing.Color.GreenYellow;
            this.labelFPS.Location = new System.Drawing.Point(221, 15);
            this.labelFPS.Name = "labelFPS";
            this.labelFPS.Size = new System.Drawing.Size(200, 40);
            this.labelFPS.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // chbRandom
            // 
            this.chbRandom.ForeColor = System.Drawing.SystemColors.ControlLight;
            this.chbRandom.Location = new System.Drawing.Point(14, 255);
            this.chbRandom.Name = "chbRandom";
            this.chbRandom.Size = new System.Drawing.Size(239, 40);
            this.chbRandom.TabIndex = 26;
            this.chbRandom.Text = "Random Sprites";
            this.chbRandom.CheckStateChanged += new System.EventHandler(this.chbRandom_CheckStateChanged);
            // 
            // nudSprites
            // 
            this.nudSprites.Enabled = false;
            this.nudSprites.Location = new System.Drawing.Point(275, 255);
            this.nudSprites.Maximum = new decimal(new int[] {
            20,
            0,
            0,
            0});
            this.nudSprites.Minimum = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.nudSprites.Name = "nudSprites";
            this.nudSprites.ReadOnly = true;
            this.nudSprites.Size = new System.Drawing.Size(143, 36);
            this.nudSprites.TabIndex = 19;
            this.nudSprites.Value = new decimal(new int[] {
            12,
            0,
            0,
            0});
            // 
            // tbPath
            // 
            this.tbPath.BackColor = System.Drawing.SystemColors.InfoText;
            this.tbPath.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.tbPath.Enabled = false;
            this.tbPath.Font = new System.Drawing.Font("Tahoma", 7F, System.Drawing.FontStyle.Regular);
            this.tbPath.ForeColor = System.Drawing.SystemColors.InactiveCaptionText;
            this.tbPath.Location = new System.Drawing.Point(14, 455);
            this.tbPath.Name = "tbPath";
            this.tbPath.ReadOnly = true;
            this.tbPath.Size = new System.Drawing.Size(413, 35);
            this.tbPath.TabIndex = 15;
            // 
            // btnBrowse
            // 
            this.btnBrowse.Enabled = false;
            this.btnBrowse.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
            this.btnBrowse.Location = new System.Drawing.Point(14, 409);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new System.Drawing.Size(144, 40);
            this.btnBrowse.TabIndex = 14;
            this.btnBrowse.Text = "Browse...";
            this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
            // 
            // cbCustomTexture
            // 
            this.cbCustomTexture.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.cbCustomTexture.ForeColor = System.Drawing.SystemColors.ControlLight;
            this.cbCustomTexture.Location = new System.Drawing.Point(14, 363);
            this.cbCustomTexture.Name = "cbCustomTexture";
            this.cbCustomTexture.Size = new System.Drawing.Size(210, 40);
            this.cbCustomTexture.TabIndex = 13;
            this.cbCustomTexture.Text = "Custom Texture";
            this.cbCustomTexture.CheckStateChanged += new System.EventHandler(this.cbCustomTexture_CheckStateChanged);
            // 
            // cbTextures
            // 
            this.cbTextures.Location = new System.Drawing.Point(14, 316);
            this.cbTextures.Name = "cbTextures";
            this.cbTextures.Size = new System.Drawing.Size(276, 41);
            this.cbTextures.TabIndex = 9;
            this.cbTextures.SelectedIndexChanged += new System.EventHandler(this.cbTextures_SelectedIndexChanged);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Location = new System.Drawing.Point(296, 316);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(133, 133);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            // 
            // trackBarVTS
            // 
            this.trackBarVTS.LargeChange = 1;
            this.trackBarVTS.Location = new System.Drawing.Point(14, 178);
            this.trackBarVTS.Name = "trackBarVTS";
            this.trackBarVTS.Size = new System.Drawing.Size(413, 60);
            this.trackBarVTS.TabIndex = 7;
            this.trackBarVTS.Value = 1;
            // 
            // label2
            // 
            this.label2.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.label2.ForeColor = System.Drawing.SystemColors.ControlLight;
            this.label2.Location = new System.Drawing.Point(14, 149);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(200, 40);
            this.label2.Text = "Tilt Distance";
            // 
            // btnExit
            // 
            this.btnExit.Location = new System.Drawing.Point(285, 511);
            this.btnExit.Name = "btnExit";
            this.btnExit.Size = new System.Drawing.Size(144, 40);
            this.btnExit.TabIndex = 4;
            this.btnExit.Text = "Exit";
            this.btnExit.Click += new System.EventHandler(this.btnExit_Click);
            // 
            // trackBar1
            // 
            this.trackBar1.BackColor = System.Drawing.Color.Black;
            this.trackBar1.LargeChange = 1;
            this.trackBar1.Location = new System.Drawing.Point(14, 82);
            this.trackBar1.Minimum = 1;
            this.trackBar1.Name = "trackBar1";
            this.trackBar1.Size = new System.Drawing.Size(413, 64);
            this.trackBar1.TabIndex = 2;
            this.trackBar1.Value = 1;
            // 
            // label1
            // 
            this.label1.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.label1.ForeColor = System.Drawing.SystemColors.ControlLight;
            this.label1.Location = new System.Drawing.Point(14, 59);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(200, 40);
            this.label1.Text = "Smoothness";
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(14, 511);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(144, 40);
            this.btnOK.TabIndex = 1;
            this.btnOK.Text = "OK";
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // checkBox1
            // 
            this.checkBox1.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.checkBox1.ForeColor = System.Drawing.SystemColors.ControlLight;
            this.checkBox1.Location = new System.Drawing.Point(14, 15);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Size = new System.Drawing.Size(200, 40);
            this.checkBox1.TabIndex = 0;
            this.checkBox1.Text = "Reverse Axis";
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // HoloForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(192F, 192F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.AutoValidate = System.Windows.Forms.AutoValidate.EnableAllowFocusChange;
            this.ClientSize = new System.Drawing.Size(480, 588);
            this.ControlBox = false;
            this.Controls.Add(this.settingsPanel);
            this.Font = new System.Drawing.Font("Tahoma", 7F, System.Drawing.FontStyle.Regular);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.Location = new System.Drawing.Point(0, 52);
            this.MinimizeBox = false;
            this.Name = "HoloForm";
            this.Text = "Diamond Hologram";
            this.Click += new System.EventHandler(this.HoloForm_Click);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.HoloForm_Closing);
            this.settingsPanel.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
