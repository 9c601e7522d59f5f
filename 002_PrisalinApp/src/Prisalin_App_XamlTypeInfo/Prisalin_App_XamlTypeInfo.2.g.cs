namespace Prisalin.App.Prisalin_App_XamlTypeInfo
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Runtime.CompilerServices;

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    [global::System.Diagnostics.DebuggerNonUserCode]
    partial class XamlTypeInfoProvider
    {
        private void StaticInitializer_127_GroupListPage()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.Contacts.GroupListPage).TypeHandle);
        }

        private void StaticInitializer_128_ObservableCollection()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.ObjectModel.ObservableCollection<global::Prisalin.Core.Database.GroupRecord>).TypeHandle);
        }

        private void StaticInitializer_129_Collection()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.ObjectModel.Collection<global::Prisalin.Core.Database.GroupRecord>).TypeHandle);
        }

        private void StaticInitializer_130_GroupRecord()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.Core.Database.GroupRecord).TypeHandle);
        }

        private void StaticInitializer_131_NewFriendsPage()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.Contacts.NewFriendsPage).TypeHandle);
        }

        private void StaticInitializer_132_NewFriendsViewModel()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.Core.ViewModels.NewFriendsViewModel).TypeHandle);
        }

        private void StaticInitializer_133_StackLayout()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.StackLayout).TypeHandle);
        }

        private void StaticInitializer_134_NewGroupPage()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.Contacts.NewGroupPage).TypeHandle);
        }

        private void StaticInitializer_135_NewGroupViewModel()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.Core.ViewModels.NewGroupViewModel).TypeHandle);
        }

        private void StaticInitializer_136_LoginPage()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.LoginPage).TypeHandle);
        }

        private void StaticInitializer_137_LoginViewModel()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.Core.ViewModels.LoginViewModel).TypeHandle);
        }

        private void StaticInitializer_138_MainShellPage()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.MainShellPage).TypeHandle);
        }

        private void StaticInitializer_139_MomentDetailDialog()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.Plaza.MomentDetailDialog).TypeHandle);
        }

        private void StaticInitializer_142_PlazaPostCard()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.Plaza.PlazaPostCard).TypeHandle);
        }

        private void StaticInitializer_143_MomentRecord()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.Core.Database.MomentRecord).TypeHandle);
        }

        private void StaticInitializer_144_PlazaPage()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.Plaza.PlazaPage).TypeHandle);
        }

        private void StaticInitializer_145_PlazaFeedViewModel()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.Core.ViewModels.PlazaFeedViewModel).TypeHandle);
        }

        private void StaticInitializer_146_PlazaFriendsViewModel()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.Core.ViewModels.PlazaFriendsViewModel).TypeHandle);
        }

        private void StaticInitializer_147_PlazaMyViewModel()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.Core.ViewModels.PlazaMyViewModel).TypeHandle);
        }

        private void StaticInitializer_148_PlazaPublishDialog()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.Plaza.PlazaPublishDialog).TypeHandle);
        }

        private void StaticInitializer_149_ReportDialog()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.Plaza.ReportDialog).TypeHandle);
        }

        private void StaticInitializer_150_AboutPage()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.Settings.AboutPage).TypeHandle);
        }

        private void StaticInitializer_151_AccountSecurityPage()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.Settings.AccountSecurityPage).TypeHandle);
        }

        private void StaticInitializer_152_GeneralPage()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.Settings.GeneralPage).TypeHandle);
        }

        private void StaticInitializer_153_LegalPage()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.Settings.LegalPage).TypeHandle);
        }

        private void StaticInitializer_154_LoginDevicesPage()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.Settings.LoginDevicesPage).TypeHandle);
        }

        private void StaticInitializer_155_MessageNotificationPage()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.Settings.MessageNotificationPage).TypeHandle);
        }

        private void StaticInitializer_156_ProfileEditView()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.Settings.ProfileEditView).TypeHandle);
        }

        private void StaticInitializer_157_ProfileEditViewModel()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.Core.ViewModels.ProfileEditViewModel).TypeHandle);
        }

        private void StaticInitializer_158_ContactBindViewModel()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.Core.ViewModels.ContactBindViewModel).TypeHandle);
        }

        private void StaticInitializer_159_RealnameAuthPage()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.Settings.RealnameAuthPage).TypeHandle);
        }

        private void StaticInitializer_160_SettingsPage()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.Settings.SettingsPage).TypeHandle);
        }

        private void StaticInitializer_161_SystemMessageDetailPage()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.Settings.SystemMessageDetailPage).TypeHandle);
        }

        private void StaticInitializer_162_SystemMessagePage()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.Settings.SystemMessagePage).TypeHandle);
        }

        private void StaticInitializer_163_VipPage()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.Settings.VipPage).TypeHandle);
        }

        private void StaticInitializer_164_WalletPage()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.Settings.WalletPage).TypeHandle);
        }

        private void StaticInitializer_165_SplashPage()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.SplashPage).TypeHandle);
        }

        private void StaticInitializer_166_TreeViewNode()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TreeViewNode).TypeHandle);
        }

        private void StaticInitializer_167_IList()
        {
            RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.Generic.IList<global::Microsoft.UI.Xaml.Controls.TreeViewNode>).TypeHandle);
        }

        private void MapAdd_0_XamlControlsResources(object instance, object key, object item)
        {
            var that = (IDictionary<object,object>)instance;
            var key_local = (object)key;
            var item_local = (object)item;
            that.Add(key_local, item_local);
        }

        private void VectorAdd_46_IObservableVector(object instance, object item)
        {
            var that = (ICollection<global::Microsoft.UI.Xaml.Media.GradientStop>)instance;
            var item_local = (global::Microsoft.UI.Xaml.Media.GradientStop)item;
            that.Add(item_local);
        }

        private void VectorAdd_55_IList(object instance, object item)
        {
            var that = (ICollection<object>)instance;
            var item_local = (object)item;
            that.Add(item_local);
        }

        private void VectorAdd_128_ObservableCollection(object instance, object item)
        {
            var that = (ICollection<global::Prisalin.Core.Database.GroupRecord>)instance;
            var item_local = (global::Prisalin.Core.Database.GroupRecord)item;
            that.Add(item_local);
        }

        private void VectorAdd_129_Collection(object instance, object item)
        {
            var that = (ICollection<global::Prisalin.Core.Database.GroupRecord>)instance;
            var item_local = (global::Prisalin.Core.Database.GroupRecord)item;
            that.Add(item_local);
        }

        private void VectorAdd_167_IList(object instance, object item)
        {
            var that = (ICollection<global::Microsoft.UI.Xaml.Controls.TreeViewNode>)instance;
            var item_local = (global::Microsoft.UI.Xaml.Controls.TreeViewNode)item;
            that.Add(item_local);
        }
    }
}
