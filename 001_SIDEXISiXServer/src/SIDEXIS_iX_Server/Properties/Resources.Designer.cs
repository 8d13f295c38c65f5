using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Configuration;


namespace SIDEXIS_iX_Server.Properties
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new global::System.Resources.ResourceManager("SIDEXIS_iX_Server.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static global::System.Drawing.Bitmap document_open
        {
            get
            {
                return (global::System.Drawing.Bitmap)ResourceManager.GetObject("document-open", resourceCulture);
            }
        }

        internal static string IDS_ERR_INVALID_S4SERVER_VERSION
        {
            get
            {
                return ResourceManager.GetString("IDS_ERR_INVALID_S4SERVER_VERSION", resourceCulture);
            }
        }

        internal static string IDS_ERR_NO_BONJOUR
        {
            get
            {
                return ResourceManager.GetString("IDS_ERR_NO_BONJOUR", resourceCulture);
            }
        }

        internal static string IDS_ERR_ONLYONEINSTANCE
        {
            get
            {
                return ResourceManager.GetString("IDS_ERR_ONLYONEINSTANCE", resourceCulture);
            }
        }

        internal static string IDS_ERR_SIDEXIS_CONFIG
        {
            get
            {
                return ResourceManager.GetString("IDS_ERR_SIDEXIS_CONFIG", resourceCulture);
            }
        }

        internal static string IDS_ERR_SLIDACONFIG_MISSING
        {
            get
            {
                return ResourceManager.GetString("IDS_ERR_SLIDACONFIG_MISSING", resourceCulture);
            }
        }

        internal static string IDS_MSG_BONJOUR_REGISTERED
        {
            get
            {
                return ResourceManager.GetString("IDS_MSG_BONJOUR_REGISTERED", resourceCulture);
            }
        }

        internal static string IDS_MSG_CAPTION
        {
            get
            {
                return ResourceManager.GetString("IDS_MSG_CAPTION", resourceCulture);
            }
        }

        internal static string IDS_MSG_NO_SLIDA_MAILSLOT_DELETION
        {
            get
            {
                return ResourceManager.GetString("IDS_MSG_NO_SLIDA_MAILSLOT_DELETION", resourceCulture);
            }
        }

        internal static string IDS_MSG_RESTART_SIDEXIS
        {
            get
            {
                return ResourceManager.GetString("IDS_MSG_RESTART_SIDEXIS", resourceCulture);
            }
        }

        internal static string IDS_NO_VOLUME_SUPPORT
        {
            get
            {
                return ResourceManager.GetString("IDS_NO_VOLUME_SUPPORT", resourceCulture);
            }
        }

        internal static string IDS_SELECT_SDX_FILE
        {
            get
            {
                return ResourceManager.GetString("IDS_SELECT_SDX_FILE", resourceCulture);
            }
        }

        internal static string IDS_SELECT_USERFOLDER
        {
            get
            {
                return ResourceManager.GetString("IDS_SELECT_USERFOLDER", resourceCulture);
            }
        }

        internal static string IDS_TRAY_TOOLTIP
        {
            get
            {
                return ResourceManager.GetString("IDS_TRAY_TOOLTIP", resourceCulture);
            }
        }

        internal static global::System.Drawing.Bitmap list_add
        {
            get
            {
                return (global::System.Drawing.Bitmap)ResourceManager.GetObject("list-add", resourceCulture);
            }
        }

        internal static global::System.Drawing.Bitmap list_remove
        {
            get
            {
                return (global::System.Drawing.Bitmap)ResourceManager.GetObject("list-remove", resourceCulture);
            }
        }

        internal static global::System.Drawing.Bitmap LogoGrey
        {
            get
            {
                return (global::System.Drawing.Bitmap)ResourceManager.GetObject("LogoGrey", resourceCulture);
            }
        }

        internal static global::System.Drawing.Icon LogoIcon
        {
            get
            {
                return (global::System.Drawing.Icon)ResourceManager.GetObject("LogoIcon", resourceCulture);
            }
        }

        internal static global::System.Drawing.Bitmap user_other_32
        {
            get
            {
                return (global::System.Drawing.Bitmap)ResourceManager.GetObject("user-other_32", resourceCulture);
            }
        }
    }
}
