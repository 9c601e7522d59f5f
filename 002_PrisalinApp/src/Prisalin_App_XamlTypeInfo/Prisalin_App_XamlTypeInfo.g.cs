#pragma warning disable 108
#pragma warning disable 114

namespace Prisalin.App.Prisalin_App_XamlTypeInfo
{
    partial class XamlTypeInfoProvider
    {
        private object Activate_25_VideoRenderer()
        {
            return new global::Prisalin.App.Controls.VideoRenderer();
        }
        private object Activate_26_MainWindow()
        {
            return new global::MainWindow();
        }
        private object Activate_31_AiChatPage()
        {
            return new global::Prisalin.App.Views.AI.AiChatPage();
        }
        private object Activate_33_AiChatViewModel()
        {
            return new global::Prisalin.Core.ViewModels.AiChatViewModel();
        }
        private object Activate_36_AiHubPage()
        {
            return new global::Prisalin.App.Views.AI.AiHubPage();
        }
        private object Activate_37_AiHubRootPage()
        {
            return new global::Prisalin.App.Views.AI.AiHubRootPage();
        }
        private object Activate_38_AiHubViewModel()
        {
            return new global::Prisalin.Core.ViewModels.AiHubViewModel();
        }
        private object Activate_39_PrisalinAvatarOrb()
        {
            return new global::Prisalin.App.Views.AI.Avatar.PrisalinAvatarOrb();
        }
        private object Activate_40_SKXamlCanvas()
        {
            return new global::SkiaSharp.Views.Windows.SKXamlCanvas();
        }
        private object Activate_44_RadialGradientBrush()
        {
            return new global::Microsoft.UI.Xaml.Media.RadialGradientBrush();
        }
        private object Activate_52_AvatarChatPage()
        {
            return new global::Prisalin.App.Views.AI.Avatar.AvatarChatPage();
        }
        private object Activate_54_RadioButtons()
        {
            return new global::Microsoft.UI.Xaml.Controls.RadioButtons();
        }
        private object Activate_58_BizAssistantSettingsPage()
        {
            return new global::Prisalin.App.Views.AI.Settings.BizAssistantSettingsPage();
        }
        private object Activate_59_BizAssistantSettingsViewModel()
        {
            return new global::Prisalin.Core.ViewModels.BizAssistantSettingsViewModel();
        }
        private object Activate_60_ScheduleListPage()
        {
            return new global::Prisalin.App.Views.AI.Settings.ScheduleListPage();
        }
        private object Activate_61_ScheduleListViewModel()
        {
            return new global::Prisalin.Core.ViewModels.ScheduleListViewModel();
        }
        private object Activate_62_ScheduleSecretarySettingsPage()
        {
            return new global::Prisalin.App.Views.AI.Settings.ScheduleSecretarySettingsPage();
        }
        private object Activate_63_ScheduleSecretarySettingsViewModel()
        {
            return new global::Prisalin.Core.ViewModels.ScheduleSecretarySettingsViewModel();
        }
        private object Activate_64_ProgressBar()
        {
            return new global::Microsoft.UI.Xaml.Controls.ProgressBar();
        }
        private object Activate_67_TutorAssessmentPage()
        {
            return new global::Prisalin.App.Views.AI.Tutor.TutorAssessmentPage();
        }
        private object Activate_68_WebView2()
        {
            return new global::Microsoft.UI.Xaml.Controls.WebView2();
        }
        private object Activate_71_AppsPage()
        {
            return new global::Prisalin.App.Views.Apps.AppsPage();
        }
        private object Activate_72_AppsViewModel()
        {
            return new global::Prisalin.Core.ViewModels.AppsViewModel();
        }
        private object Activate_74_InfoBar()
        {
            return new global::Microsoft.UI.Xaml.Controls.InfoBar();
        }
        private object Activate_80_InfoBarTemplateSettings()
        {
            return new global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings();
        }
        private object Activate_81_RegisterView()
        {
            return new global::Prisalin.App.Views.Auth.RegisterView();
        }
        private object Activate_82_RegisterViewModel()
        {
            return new global::Prisalin.Core.ViewModels.RegisterViewModel();
        }
        private object Activate_83_SliderCaptchaView()
        {
            return new global::Prisalin.App.Views.Auth.SliderCaptchaView();
        }
        private object Activate_84_CallOverlay()
        {
            return new global::Prisalin.App.Views.Call.CallOverlay();
        }
        private object Activate_86_ChatSearchRowTemplateSelector()
        {
            return new global::Prisalin.App.Views.Chat.ChatSearchRowTemplateSelector();
        }
        private object Activate_88_ChatListPage()
        {
            return new global::Prisalin.App.Views.Chat.ChatListPage();
        }
        private object Activate_89_ChatListViewModel()
        {
            return new global::Prisalin.Core.ViewModels.ChatListViewModel();
        }
        private object Activate_90_ChatSearchViewModel()
        {
            return new global::Prisalin.Core.ViewModels.ChatSearchViewModel();
        }
        private object Activate_91_ImageGalleryOverlay()
        {
            return new global::Prisalin.App.Controls.ImageGalleryOverlay();
        }
        private object Activate_92_TeachingTip()
        {
            return new global::Microsoft.UI.Xaml.Controls.TeachingTip();
        }
        private object Activate_99_TeachingTipTemplateSettings()
        {
            return new global::Microsoft.UI.Xaml.Controls.TeachingTipTemplateSettings();
        }
        private object Activate_100_ChatPage()
        {
            return new global::Prisalin.App.Views.Chat.ChatPage();
        }
        private object Activate_107_AddFriendPage()
        {
            return new global::Prisalin.App.Views.Contacts.AddFriendPage();
        }
        private object Activate_108_AddFriendViewModel()
        {
            return new global::Prisalin.Core.ViewModels.AddFriendViewModel();
        }
        private object Activate_111_ContactsPage()
        {
            return new global::Prisalin.App.Views.Contacts.ContactsPage();
        }
        private object Activate_112_ContactsViewModel()
        {
            return new global::Prisalin.Core.ViewModels.ContactsViewModel();
        }
        private object Activate_113_MemberGridItemTemplateSelector()
        {
            return new global::Prisalin.App.Views.Contacts.MemberGridItemTemplateSelector();
        }
        private object Activate_114_ItemsRepeater()
        {
            return new global::Microsoft.UI.Xaml.Controls.ItemsRepeater();
        }
        private object Activate_117_ItemCollectionTransitionProvider()
        {
            return new global::Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider();
        }
        private object Activate_119_UniformGridLayout()
        {
            return new global::Microsoft.UI.Xaml.Controls.UniformGridLayout();
        }
        private object Activate_120_VirtualizingLayout()
        {
            return new global::Microsoft.UI.Xaml.Controls.VirtualizingLayout();
        }
        private object Activate_127_GroupListPage()
        {
            return new global::Prisalin.App.Views.Contacts.GroupListPage();
        }
        private object Activate_128_ObservableCollection()
        {
            return new global::System.Collections.ObjectModel.ObservableCollection<global::Prisalin.Core.Database.GroupRecord>();
        }
        private object Activate_129_Collection()
        {
            return new global::System.Collections.ObjectModel.Collection<global::Prisalin.Core.Database.GroupRecord>();
        }
        private object Activate_130_GroupRecord()
        {
            return new global::Prisalin.Core.Database.GroupRecord();
        }
        private object Activate_131_NewFriendsPage()
        {
            return new global::Prisalin.App.Views.Contacts.NewFriendsPage();
        }
        private object Activate_132_NewFriendsViewModel()
        {
            return new global::Prisalin.Core.ViewModels.NewFriendsViewModel();
        }
        private object Activate_133_StackLayout()
        {
            return new global::Microsoft.UI.Xaml.Controls.StackLayout();
        }
        private object Activate_136_LoginPage()
        {
            return new global::Prisalin.App.Views.LoginPage();
        }
        private object Activate_137_LoginViewModel()
        {
            return new global::Prisalin.Core.ViewModels.LoginViewModel();
        }
        private object Activate_138_MainShellPage()
        {
            return new global::Prisalin.App.Views.MainShellPage();
        }
        private object Activate_142_PlazaPostCard()
        {
            return new global::Prisalin.App.Views.Plaza.PlazaPostCard();
        }
        private object Activate_143_MomentRecord()
        {
            return new global::Prisalin.Core.Database.MomentRecord();
        }
        private object Activate_144_PlazaPage()
        {
            return new global::Prisalin.App.Views.Plaza.PlazaPage();
        }
        private object Activate_145_PlazaFeedViewModel()
        {
            return new global::Prisalin.Core.ViewModels.PlazaFeedViewModel();
        }
        private object Activate_146_PlazaFriendsViewModel()
        {
            return new global::Prisalin.Core.ViewModels.PlazaFriendsViewModel();
        }
        private object Activate_147_PlazaMyViewModel()
        {
            return new global::Prisalin.Core.ViewModels.PlazaMyViewModel();
        }
        private object Activate_148_PlazaPublishDialog()
        {
            return new global::Prisalin.App.Views.Plaza.PlazaPublishDialog();
        }
        private object Activate_150_AboutPage()
        {
            return new global::Prisalin.App.Views.Settings.AboutPage();
        }
        private object Activate_151_AccountSecurityPage()
        {
            return new global::Prisalin.App.Views.Settings.AccountSecurityPage();
        }
        private object Activate_152_GeneralPage()
        {
            return new global::Prisalin.App.Views.Settings.GeneralPage();
        }
        private object Activate_154_LoginDevicesPage()
        {
            return new global::Prisalin.App.Views.Settings.LoginDevicesPage();
        }
        private object Activate_155_MessageNotificationPage()
        {
            return new global::Prisalin.App.Views.Settings.MessageNotificationPage();
        }
        private object Activate_156_ProfileEditView()
        {
            return new global::Prisalin.App.Views.Settings.ProfileEditView();
        }
        private object Activate_157_ProfileEditViewModel()
        {
            return new global::Prisalin.Core.ViewModels.ProfileEditViewModel();
        }
        private object Activate_158_ContactBindViewModel()
        {
            return new global::Prisalin.Core.ViewModels.ContactBindViewModel();
        }
        private object Activate_159_RealnameAuthPage()
        {
            return new global::Prisalin.App.Views.Settings.RealnameAuthPage();
        }
        private object Activate_160_SettingsPage()
        {
            return new global::Prisalin.App.Views.Settings.SettingsPage();
        }
        private object Activate_162_SystemMessagePage()
        {
            return new global::Prisalin.App.Views.Settings.SystemMessagePage();
        }
        private object Activate_163_VipPage()
        {
            return new global::Prisalin.App.Views.Settings.VipPage();
        }
        private object Activate_164_WalletPage()
        {
            return new global::Prisalin.App.Views.Settings.WalletPage();
        }
        private object Activate_165_SplashPage()
        {
            return new global::Prisalin.App.Views.SplashPage();
        }
        private object Activate_166_TreeViewNode()
        {
            return new global::Microsoft.UI.Xaml.Controls.TreeViewNode();
        }
        private void StaticInitializer_0_XamlControlsResources()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.XamlControlsResources).TypeHandle);
        }
        private void StaticInitializer_4_AvatarView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Controls.AvatarView).TypeHandle);
        }
        private void StaticInitializer_9_BeautyPanel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Controls.BeautyPanel).TypeHandle);
        }
        private void StaticInitializer_10_ChatBackground()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Controls.ChatBackground).TypeHandle);
        }
        private void StaticInitializer_11_ProgressRing()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressRing).TypeHandle);
        }
        private void StaticInitializer_13_ProgressRingTemplateSettings()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings).TypeHandle);
        }
        private void StaticInitializer_15_ChatBubble()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Controls.ChatBubble).TypeHandle);
        }
        private void StaticInitializer_16_UiMessage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.Core.ViewModels.UiMessage).TypeHandle);
        }
        private void StaticInitializer_17_ChatInputBar()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Controls.ChatInputBar).TypeHandle);
        }
        private void StaticInitializer_19_ChatRow()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Controls.ChatRow).TypeHandle);
        }
        private void StaticInitializer_20_ChatListItem()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.Core.ViewModels.ChatListItem).TypeHandle);
        }
        private void StaticInitializer_21_SidebarRail()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Controls.SidebarRail).TypeHandle);
        }
        private void StaticInitializer_22_SidebarTab()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Controls.SidebarTab).TypeHandle);
        }
        private void StaticInitializer_23_Enum()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Enum).TypeHandle);
        }
        private void StaticInitializer_24_ValueType()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.ValueType).TypeHandle);
        }
        private void StaticInitializer_25_VideoRenderer()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Controls.VideoRenderer).TypeHandle);
        }
        private void StaticInitializer_26_MainWindow()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::MainWindow).TypeHandle);
        }
        private void StaticInitializer_29_Color()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Windows.UI.Color).TypeHandle);
        }
        private void StaticInitializer_30_Byte()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(byte).TypeHandle);
        }
        private void StaticInitializer_31_AiChatPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.AI.AiChatPage).TypeHandle);
        }
        private void StaticInitializer_33_AiChatViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.Core.ViewModels.AiChatViewModel).TypeHandle);
        }
        private void StaticInitializer_34_PrisalinViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.Core.ViewModels.PrisalinViewModel).TypeHandle);
        }
        private void StaticInitializer_35_ObservableObject()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::CommunityToolkit.Mvvm.ComponentModel.ObservableObject).TypeHandle);
        }
        private void StaticInitializer_36_AiHubPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.AI.AiHubPage).TypeHandle);
        }
        private void StaticInitializer_37_AiHubRootPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.AI.AiHubRootPage).TypeHandle);
        }
        private void StaticInitializer_38_AiHubViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.Core.ViewModels.AiHubViewModel).TypeHandle);
        }
        private void StaticInitializer_39_PrisalinAvatarOrb()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.AI.Avatar.PrisalinAvatarOrb).TypeHandle);
        }
        private void StaticInitializer_40_SKXamlCanvas()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SkiaSharp.Views.Windows.SKXamlCanvas).TypeHandle);
        }
        private void StaticInitializer_43_SKSize()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SkiaSharp.SKSize).TypeHandle);
        }
        private void StaticInitializer_44_RadialGradientBrush()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Media.RadialGradientBrush).TypeHandle);
        }
        private void StaticInitializer_46_IObservableVector()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Windows.Foundation.Collections.IObservableVector<global::Microsoft.UI.Xaml.Media.GradientStop>).TypeHandle);
        }
        private void StaticInitializer_50_CompositionColorSpace()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Composition.CompositionColorSpace).TypeHandle);
        }
        private void StaticInitializer_52_AvatarChatPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.AI.Avatar.AvatarChatPage).TypeHandle);
        }
        private void StaticInitializer_53_AvatarChatViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.AI.Avatar.AvatarChatViewModel).TypeHandle);
        }
        private void StaticInitializer_54_RadioButtons()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.RadioButtons).TypeHandle);
        }
        private void StaticInitializer_55_IList()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.Generic.IList<object>).TypeHandle);
        }
        private void StaticInitializer_58_BizAssistantSettingsPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.AI.Settings.BizAssistantSettingsPage).TypeHandle);
        }
        private void StaticInitializer_59_BizAssistantSettingsViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.Core.ViewModels.BizAssistantSettingsViewModel).TypeHandle);
        }
        private void StaticInitializer_60_ScheduleListPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.AI.Settings.ScheduleListPage).TypeHandle);
        }
        private void StaticInitializer_61_ScheduleListViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.Core.ViewModels.ScheduleListViewModel).TypeHandle);
        }
        private void StaticInitializer_62_ScheduleSecretarySettingsPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.AI.Settings.ScheduleSecretarySettingsPage).TypeHandle);
        }
        private void StaticInitializer_63_ScheduleSecretarySettingsViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.Core.ViewModels.ScheduleSecretarySettingsViewModel).TypeHandle);
        }
        private void StaticInitializer_64_ProgressBar()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressBar).TypeHandle);
        }
        private void StaticInitializer_66_ProgressBarTemplateSettings()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings).TypeHandle);
        }
        private void StaticInitializer_67_TutorAssessmentPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.AI.Tutor.TutorAssessmentPage).TypeHandle);
        }
        private void StaticInitializer_68_WebView2()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.WebView2).TypeHandle);
        }
        private void StaticInitializer_69_CoreWebView2()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.Web.WebView2.Core.CoreWebView2).TypeHandle);
        }
        private void StaticInitializer_70_Uri()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Uri).TypeHandle);
        }
        private void StaticInitializer_71_AppsPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.Apps.AppsPage).TypeHandle);
        }
        private void StaticInitializer_72_AppsViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.Core.ViewModels.AppsViewModel).TypeHandle);
        }
        private void StaticInitializer_73_LegalView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.Auth.LegalView).TypeHandle);
        }
        private void StaticInitializer_74_InfoBar()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.InfoBar).TypeHandle);
        }
        private void StaticInitializer_75_InfoBarSeverity()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.InfoBarSeverity).TypeHandle);
        }
        private void StaticInitializer_77_ICommand()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Windows.Input.ICommand).TypeHandle);
        }
        private void StaticInitializer_80_InfoBarTemplateSettings()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings).TypeHandle);
        }
        private void StaticInitializer_81_RegisterView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.Auth.RegisterView).TypeHandle);
        }
        private void StaticInitializer_82_RegisterViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.Core.ViewModels.RegisterViewModel).TypeHandle);
        }
        private void StaticInitializer_83_SliderCaptchaView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.Auth.SliderCaptchaView).TypeHandle);
        }
        private void StaticInitializer_84_CallOverlay()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.Call.CallOverlay).TypeHandle);
        }
        private void StaticInitializer_85_CallManager()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.Core.ViewModels.CallManager).TypeHandle);
        }
        private void StaticInitializer_86_ChatSearchRowTemplateSelector()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.Chat.ChatSearchRowTemplateSelector).TypeHandle);
        }
        private void StaticInitializer_88_ChatListPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.Chat.ChatListPage).TypeHandle);
        }
        private void StaticInitializer_89_ChatListViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.Core.ViewModels.ChatListViewModel).TypeHandle);
        }
        private void StaticInitializer_90_ChatSearchViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.Core.ViewModels.ChatSearchViewModel).TypeHandle);
        }
        private void StaticInitializer_91_ImageGalleryOverlay()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Controls.ImageGalleryOverlay).TypeHandle);
        }
        private void StaticInitializer_92_TeachingTip()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TeachingTip).TypeHandle);
        }
        private void StaticInitializer_94_TeachingTipPlacementMode()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode).TypeHandle);
        }
        private void StaticInitializer_96_TeachingTipHeroContentPlacementMode()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TeachingTipHeroContentPlacementMode).TypeHandle);
        }
        private void StaticInitializer_97_Thickness()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Thickness).TypeHandle);
        }
        private void StaticInitializer_98_TeachingTipTailVisibility()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TeachingTipTailVisibility).TypeHandle);
        }
        private void StaticInitializer_99_TeachingTipTemplateSettings()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TeachingTipTemplateSettings).TypeHandle);
        }
        private void StaticInitializer_100_ChatPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.Chat.ChatPage).TypeHandle);
        }
        private void StaticInitializer_101_ChatViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.Core.ViewModels.ChatViewModel).TypeHandle);
        }
        private void StaticInitializer_102_Action()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Action).TypeHandle);
        }
        private void StaticInitializer_103_MulticastDelegate()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.MulticastDelegate).TypeHandle);
        }
        private void StaticInitializer_104_Delegate()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Delegate).TypeHandle);
        }
        private void StaticInitializer_105_Action()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Action<long>).TypeHandle);
        }
        private void StaticInitializer_106_Action()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Action<string>).TypeHandle);
        }
        private void StaticInitializer_107_AddFriendPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.Contacts.AddFriendPage).TypeHandle);
        }
        private void StaticInitializer_108_AddFriendViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.Core.ViewModels.AddFriendViewModel).TypeHandle);
        }
        private void StaticInitializer_109_ContactDetailPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.Contacts.ContactDetailPage).TypeHandle);
        }
        private void StaticInitializer_110_ContactDetailViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.Core.ViewModels.ContactDetailViewModel).TypeHandle);
        }
        private void StaticInitializer_111_ContactsPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.Contacts.ContactsPage).TypeHandle);
        }
        private void StaticInitializer_112_ContactsViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.Core.ViewModels.ContactsViewModel).TypeHandle);
        }
        private void StaticInitializer_113_MemberGridItemTemplateSelector()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.Contacts.MemberGridItemTemplateSelector).TypeHandle);
        }
        private void StaticInitializer_114_ItemsRepeater()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ItemsRepeater).TypeHandle);
        }
        private void StaticInitializer_115_Layout()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.Layout).TypeHandle);
        }
        private void StaticInitializer_117_ItemCollectionTransitionProvider()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider).TypeHandle);
        }
        private void StaticInitializer_118_ItemsSourceView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ItemsSourceView).TypeHandle);
        }
        private void StaticInitializer_119_UniformGridLayout()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.UniformGridLayout).TypeHandle);
        }
        private void StaticInitializer_120_VirtualizingLayout()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.VirtualizingLayout).TypeHandle);
        }
        private void StaticInitializer_121_UniformGridLayoutItemsStretch()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch).TypeHandle);
        }
        private void StaticInitializer_122_UniformGridLayoutItemsJustification()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification).TypeHandle);
        }
        private void StaticInitializer_124_IndexBasedLayoutOrientation()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation).TypeHandle);
        }
        private void StaticInitializer_125_GroupInfoPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.App.Views.Contacts.GroupInfoPage).TypeHandle);
        }
        private void StaticInitializer_126_GroupInfoViewModel()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Prisalin.Core.ViewModels.GroupInfoViewModel).TypeHandle);
        }
    }
}
