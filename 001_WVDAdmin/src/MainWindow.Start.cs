using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace WVDAdmin
{
    public partial class MainWindow
    {
        /// <summary>
        /// The program's key under HKEY_CURRENT_USER. With "AadMultiTenant" (DWORD 1) set here, each
        /// AAD tenant keeps its configuration under Tenants\&lt;tenant id&gt;.
        /// </summary>
        private const string RegKeyPathBase = @"Software\WVDAdmin";

        private const int MAX_PATH = 260;

        public static Dispatcher MainDispatcher;

        private static LogWriter Log => WVD.Log;

        private static bool _noTags;

        private string _lastUid;
        private string _lastAzureId;
        private string _lastTenantUidForSessions;

        public MainWindow()
        {
            InitializeComponent();
            App.WvdMainForm = this;
            MainDispatcher = Dispatcher;
            WVD.RegKeyPath = RegKeyPathBase;
            _topGridRow = TopGridRow.Height;

            DataContextBinding.Jobs = new JobHandling();
            DataContextBinding.Mode = new List<Tuple<string, int>>
            {
                new Tuple<string, int>("Azure Virtual Desktop", 0),
                new Tuple<string, int>("Azure Virtual Desktop and WVD Classic", 1),
                new Tuple<string, int>("WVD Classic", 2)
            };
            DataContextBinding.CustomScripts = JsonConvert.DeserializeObject<List<CustomScript>>(File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "CustomScripts.json"));
            DataContextBinding.AadTenantList = new List<Tuple<string, string>>();
            if (IsAadMultiTenant())
            {
                RefreshAaadMultiTenancyList();
            }
            DataContext = DataContextBinding;

            // In multi-tenant mode the first saved tenant is opened, which reads its configuration;
            // otherwise the program's own key is read.
            if (DataContextBinding.AadTenantList.Count > 0)
            {
                InitializeWvdAdminLogic(DataContextBinding.AadTenantList[0].Item2);
            }
            else
            {
                ReadConfiguration();
            }
        }

        /// <summary>
        /// Reads back what ServiceCredentials_OnChange saves under WVD.RegKeyPath, and the settings
        /// that are only set in the registry by hand (off or empty when missing). Without the key,
        /// the form keeps its values.
        /// </summary>
        private void ReadConfiguration()
        {
            var key = Registry.CurrentUser.OpenSubKey(WVD.RegKeyPath);
            if (key != null)
            {
                try
                {
                    DataContextBinding.AuthAzureAdId = (string)key.GetValue("AzureAd Tenant Id", "");
                    DataContextBinding.AuthAzureAdServicePrincipalId = (string)key.GetValue("Service Principal Id", "");
                    DataContextBinding.AuthAzureAdFriendlyName = (string)key.GetValue("AzureAd Tenant Friendly Name", "");
                    DataContextBinding.ModeSelected = (int)key.GetValue("FeatureSet", 0);
                    var secret = (string)key.GetValue("Service Principal Key", "");
                    PbSecret.Password = string.IsNullOrEmpty(secret) ? "" : DataProtectionApiWrapper.Decrypt(secret);

                    WVD.TenantId = DataContextBinding.AuthAzureAdId.Split('#')[0];
                    WVD.AppId = DataContextBinding.AuthAzureAdServicePrincipalId;
                    WVD.AppSecret = PbSecret.Password;

                    WVD._ShowSubscription = (int)key.GetValue("ShowSubscription", 0) != 0;
                    WVD._MstscNoConsent = (int)key.GetValue("MstscNoConsent", 0) != 0;
                    _noTags = (int)key.GetValue("NoTags", 0) != 0;
                    WVD.AzResAlternativeTenantId = (string)key.GetValue("AzRes Alternative Tenant Id", "");
                    WVD.AzResAlternativeAppId = (string)key.GetValue("AzRes Alternative Service Principal Id", "");
                    var alternativeSecret = (string)key.GetValue("AzRes Alternative Service Principal Key", "");
                    WVD.AzResAlternativeAppSecret = string.IsNullOrEmpty(alternativeSecret) ? "" : DataProtectionApiWrapper.Decrypt(alternativeSecret);
                }
                catch (Exception ex)
                {
                    Log.Warning("Can't read configuration from registry: " + ex.Message);
                }
            }

            SetWvdAdminFeatureSet();
            SetNewNamingMode();
            DataContextBinding.PropertiesChanged();
        }

        private bool IsAadMultiTenant()
        {
            return (int)(Registry.CurrentUser.OpenSubKey(RegKeyPathBase)?.GetValue("AadMultiTenant", 0) ?? 0) != 0;
        }

        /// <summary>
        /// Points the logic at the tenant's own key. Changing to a tenant saved before loads its
        /// configuration; a new tenant keeps what the form holds.
        /// </summary>
        private void InitializeWvdAdminLogic(string aadTenantId)
        {
            var path = RegKeyPathBase + @"\Tenants\" + aadTenantId;
            if (path == WVD.RegKeyPath)
            {
                return;
            }

            WVD.RegKeyPath = path;
            ReadConfiguration();
        }

        /// <summary>
        /// Refills the saved tenants (friendly name, tenant id) in place, so the bound list sees
        /// them after Items.Refresh.
        /// </summary>
        private void RefreshAaadMultiTenancyList()
        {
            DataContextBinding.AadTenantList.Clear();
            var tenantsKey = Registry.CurrentUser.OpenSubKey(RegKeyPathBase + @"\Tenants");
            foreach (var tenant in tenantsKey?.GetSubKeyNames() ?? new string[0])
            {
                var friendlyName = (string)tenantsKey.OpenSubKey(tenant)?.GetValue("AzureAd Tenant Friendly Name", "");
                DataContextBinding.AadTenantList.Add(new Tuple<string, string>(friendlyName, tenant));
            }
        }

        /// <summary>
        /// ModeSelected picks a Mode entry: 0 loads only AVD (ARM), 1 both, 2 only WVD Classic.
        /// </summary>
        private void SetWvdAdminFeatureSet()
        {
            _v1 = DataContextBinding.ModeSelected != 0;
            _v2 = DataContextBinding.ModeSelected != 2;
            WVD._V1 = _v1;
        }

        private void SetNewNamingMode()
        {
            WVD._NewNamingMode = (int)(Registry.CurrentUser.OpenSubKey(WVD.RegKeyPath)?.GetValue("NewNamingMode", 0) ?? 0) != 0;
        }

        public static bool NoTags()
        {
            return _noTags;
        }

        /// <summary>
        /// Fills the list the dialogs offer for new resources: "subscription / resource group",
        /// with the resource group's id as the value.
        /// </summary>
        public static void RefreshSubscriptionsAndRgList()
        {
            DataContextBinding.SubscriptionsAndRgList = WVD.AzRes.ResourceGroups
                .Select(n => new Tuple<string, string>(n.SubscriptionName + " / " + n.Name, n.IResourceGroupObj.Id))
                .OrderBy(n => n.Item1).ToList();
            DataContextBinding.PropertiesChanged();
        }

        public static void RefreshLogAnalyticsList()
        {
            DataContextBinding.LogAnalyticsWorkspaces = WVD.AzRes.LogAnalyticsWorkspaces.OrderBy(n => n.Name).ToList();
            DataContextBinding.PropertiesChanged();
        }

        private void WriteException(string message, Exception e)
        {
            Log.Error(message + ": " + e.Message);
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int PickIconDlg(IntPtr hwndOwner, StringBuilder lpstrFile, int nMaxFile, ref int lpdwIconIndex);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int ExtractIconEx(string lpszFile, int nIconIndex, IntPtr[] phiconLarge, IntPtr[] phiconSmall, int nIcons);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);
    }

    public static class UiElementExtensions
    {
        /// <summary>
        /// Lets the dispatcher render the element's pending changes now.
        /// </summary>
        public static void Refresh(this UIElement uiElement)
        {
            uiElement.Dispatcher.Invoke(DispatcherPriority.Render, new Action(() => { }));
        }
    }
}
