/*
 * Three command-line modes; DoNotAllow is 0, so it is the default value.
 */
namespace WVDAdmin
{
    public partial class WVD
    {
        public partial class V2
        {
            public enum CommandLineSetting  {  DoNotAllow, Allow, Require }
        }

    }
}
