/*
 * Lists the ways a gallery can be shown: none, as a menu, or flat.
 */
namespace DRAVEVIO.Robotics.RobotStudio.Documents
{
        public enum GalleryStyle
        {
            None = 0,

            Menu = 1,

            Flat = 2
        };
    }
