using System;
using System.Windows.Forms;
using Microsoft.WindowsMobile.DirectX.Direct3D;

namespace Diamond_Hologram_MD3DM
{
    static class Program
    {
        [MTAThread]
        static void Main()
        {
            try
            {
                // make our form and run it.
                // Alternatively could assign this to a form
                // variable and run it from there later.
                // The form is built inside the try, so a missing 3D capability ends in a message
                // box, not a crash.
                Application.Run(new HoloForm());
            }
            catch (NotSupportedException)
            {
                MessageBox.Show("Your device does not have the needed 3d support to run this sample");
            }
            catch (DriverUnsupportedException)
            {
                MessageBox.Show("Your device does not have the needed 3d support to run this sample");
            }
            catch (Exception exc)
            {
                // Any other failure closes the sample with its message.
                MessageBox.Show("The sample has run into an error and needsto close: " + exc.Message);
            }
        }
    }
}
