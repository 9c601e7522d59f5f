#pragma warning disable 1591

namespace Prisalin.App.Prisalin_App_XamlTypeInfo {
    internal partial class XamlTypeInfoProvider {
        private global::Microsoft.UI.Xaml.Markup.IXamlMember CreateXamlMember(string longMemberName) {
                global::Microsoft.UI.Xaml.Markup.XamlMember xamlMember = null;
                switch (longMemberName)
                {
                case "Microsoft.UI.Xaml.Controls.XamlControlsResources.UseCompactResources":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.XamlControlsResources");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "UseCompactResources", "Boolean");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance).UseCompactResources;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance).UseCompactResources = (global::System.Boolean)value;
                        break;
                    }

                case "Prisalin.App.Controls.AvatarView.Url":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Controls.AvatarView");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Url", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Controls.AvatarView)instance).Url;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.App.Controls.AvatarView)instance).Url = (global::System.String)value;
                        break;
                    }

                case "Prisalin.App.Controls.AvatarView.Name":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Controls.AvatarView");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Name", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Controls.AvatarView)instance).Name;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.App.Controls.AvatarView)instance).Name = (global::System.String)value;
                        break;
                    }

                case "Prisalin.App.Controls.AvatarView.Size":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Controls.AvatarView");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Size", "Double");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Controls.AvatarView)instance).Size;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.App.Controls.AvatarView)instance).Size = (global::System.Double)value;
                        break;
                    }

                case "Prisalin.App.Controls.AvatarView.IsGroup":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Controls.AvatarView");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "IsGroup", "Boolean");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Controls.AvatarView)instance).IsGroup;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.App.Controls.AvatarView)instance).IsGroup = (global::System.Boolean)value;
                        break;
                    }

                case "Prisalin.App.Controls.AvatarView.GroupId":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Controls.AvatarView");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "GroupId", "Int64");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Controls.AvatarView)instance).GroupId;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.App.Controls.AvatarView)instance).GroupId = (global::System.Int64)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.ProgressRing.IsActive":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "IsActive", "Boolean");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsActive;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsActive = (global::System.Boolean)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.ProgressRing.IsIndeterminate":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "IsIndeterminate", "Boolean");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsIndeterminate;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsIndeterminate = (global::System.Boolean)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.ProgressRing.Maximum":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Maximum", "Double");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Maximum;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Maximum = (global::System.Double)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.ProgressRing.Minimum":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Minimum", "Double");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Minimum;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Minimum = (global::System.Double)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.ProgressRing.TemplateSettings":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings");
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).TemplateSettings;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.ProgressRing.Value":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Value", "Double");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Value;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Value = (global::System.Double)value;
                        break;
                    }

                case "Prisalin.App.Controls.ChatBubble.Message":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Controls.ChatBubble");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Message", "Prisalin.Core.ViewModels.UiMessage");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Controls.ChatBubble)instance).Message;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.App.Controls.ChatBubble)instance).Message = (global::Prisalin.Core.ViewModels.UiMessage)value;
                        break;
                    }

                case "Prisalin.App.Controls.ChatBubble.IsGroup":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Controls.ChatBubble");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "IsGroup", "Boolean");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Controls.ChatBubble)instance).IsGroup;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.App.Controls.ChatBubble)instance).IsGroup = (global::System.Boolean)value;
                        break;
                    }

                case "Prisalin.App.Controls.ChatBubble.PeerName":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Controls.ChatBubble");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "PeerName", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Controls.ChatBubble)instance).PeerName;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.App.Controls.ChatBubble)instance).PeerName = (global::System.String)value;
                        break;
                    }

                case "Prisalin.App.Controls.ChatBubble.PeerAvatar":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Controls.ChatBubble");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "PeerAvatar", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Controls.ChatBubble)instance).PeerAvatar;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.App.Controls.ChatBubble)instance).PeerAvatar = (global::System.String)value;
                        break;
                    }

                case "Prisalin.App.Controls.ChatBubble.PreviousSendTime":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Controls.ChatBubble");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "PreviousSendTime", "Int64");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Controls.ChatBubble)instance).PreviousSendTime;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.App.Controls.ChatBubble)instance).PreviousSendTime = (global::System.Int64)value;
                        break;
                    }

                case "Prisalin.App.Controls.ChatBubble.IsSelectionMode":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Controls.ChatBubble");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "IsSelectionMode", "Boolean");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Controls.ChatBubble)instance).IsSelectionMode;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.App.Controls.ChatBubble)instance).IsSelectionMode = (global::System.Boolean)value;
                        break;
                    }

                case "Prisalin.App.Controls.ChatBubble.IsSelectedMessage":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Controls.ChatBubble");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "IsSelectedMessage", "Boolean");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Controls.ChatBubble)instance).IsSelectedMessage;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.App.Controls.ChatBubble)instance).IsSelectedMessage = (global::System.Boolean)value;
                        break;
                    }

                case "Prisalin.App.Controls.ChatInputBar.AttachButton":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Controls.ChatInputBar");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "AttachButton", "Microsoft.UI.Xaml.FrameworkElement");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Controls.ChatInputBar)instance).AttachButton;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Prisalin.App.Controls.ChatInputBar.IsSending":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Controls.ChatInputBar");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "IsSending", "Boolean");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Controls.ChatInputBar)instance).IsSending;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.App.Controls.ChatInputBar)instance).IsSending = (global::System.Boolean)value;
                        break;
                    }

                case "Prisalin.App.Controls.ChatInputBar.Text":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Controls.ChatInputBar");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Text", "String");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Controls.ChatInputBar)instance).Text;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.App.Controls.ChatInputBar)instance).Text = (global::System.String)value;
                        break;
                    }

                case "Prisalin.App.Controls.ChatRow.Item":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Controls.ChatRow");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Item", "Prisalin.Core.ViewModels.ChatListItem");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Controls.ChatRow)instance).Item;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.App.Controls.ChatRow)instance).Item = (global::Prisalin.Core.ViewModels.ChatListItem)value;
                        break;
                    }

                case "Prisalin.App.Controls.SidebarRail.SelectedTab":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Controls.SidebarRail");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "SelectedTab", "Prisalin.App.Controls.SidebarTab");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Controls.SidebarRail)instance).SelectedTab;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Prisalin.App.MainWindow.AppFrame":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.MainWindow");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "AppFrame", "Microsoft.UI.Xaml.Controls.Frame");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.MainWindow)instance).AppFrame;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Windows.UI.Color.A":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Windows.UI.Color");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "A", "Byte");
                        xamlMember.Getter = (instance) => ((global::Windows.UI.Color)instance).A;
                        xamlMember.Setter = (instance, value) => { var that = (global::Windows.UI.Color)instance; that.A = (global::System.Byte)value; };
                        break;
                    }

                case "Windows.UI.Color.R":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Windows.UI.Color");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "R", "Byte");
                        xamlMember.Getter = (instance) => ((global::Windows.UI.Color)instance).R;
                        xamlMember.Setter = (instance, value) => { var that = (global::Windows.UI.Color)instance; that.R = (global::System.Byte)value; };
                        break;
                    }

                case "Windows.UI.Color.G":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Windows.UI.Color");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "G", "Byte");
                        xamlMember.Getter = (instance) => ((global::Windows.UI.Color)instance).G;
                        xamlMember.Setter = (instance, value) => { var that = (global::Windows.UI.Color)instance; that.G = (global::System.Byte)value; };
                        break;
                    }

                case "Windows.UI.Color.B":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Windows.UI.Color");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "B", "Byte");
                        xamlMember.Getter = (instance) => ((global::Windows.UI.Color)instance).B;
                        xamlMember.Setter = (instance, value) => { var that = (global::Windows.UI.Color)instance; that.B = (global::System.Byte)value; };
                        break;
                    }

                case "Prisalin.App.Views.AI.AiChatPage.ViewModel":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.AI.AiChatPage");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ViewModel", "Prisalin.Core.ViewModels.AiChatViewModel");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.AI.AiChatPage)instance).ViewModel;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Prisalin.App.Views.AI.AiHubRootPage.ViewModel":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.AI.AiHubRootPage");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ViewModel", "Prisalin.Core.ViewModels.AiHubViewModel");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.AI.AiHubRootPage)instance).ViewModel;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "SkiaSharp.Views.Windows.SKXamlCanvas.CanvasSize":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("SkiaSharp.Views.Windows.SKXamlCanvas");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "CanvasSize", "SkiaSharp.SKSize");
                        xamlMember.Getter = (instance) => ((global::SkiaSharp.Views.Windows.SKXamlCanvas)instance).CanvasSize;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "SkiaSharp.Views.Windows.SKXamlCanvas.IgnorePixelScaling":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("SkiaSharp.Views.Windows.SKXamlCanvas");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "IgnorePixelScaling", "Boolean");
                        xamlMember.Getter = (instance) => ((global::SkiaSharp.Views.Windows.SKXamlCanvas)instance).IgnorePixelScaling;
                        xamlMember.Setter = (instance, value) => ((global::SkiaSharp.Views.Windows.SKXamlCanvas)instance).IgnorePixelScaling = (global::System.Boolean)value;
                        break;
                    }

                case "SkiaSharp.Views.Windows.SKXamlCanvas.Dpi":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("SkiaSharp.Views.Windows.SKXamlCanvas");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Dpi", "Double");
                        xamlMember.Getter = (instance) => ((global::SkiaSharp.Views.Windows.SKXamlCanvas)instance).Dpi;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Microsoft.UI.Xaml.Media.RadialGradientBrush.GradientStops":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "GradientStops", "Windows.Foundation.Collections.IObservableVector`1<Microsoft.UI.Xaml.Media.GradientStop>");
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).GradientStops;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Microsoft.UI.Xaml.Media.RadialGradientBrush.Center":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Center", "Windows.Foundation.Point");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).Center;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).Center = (global::Windows.Foundation.Point)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Media.RadialGradientBrush.RadiusX":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "RadiusX", "Double");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).RadiusX;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).RadiusX = (global::System.Double)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Media.RadialGradientBrush.RadiusY":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "RadiusY", "Double");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).RadiusY;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).RadiusY = (global::System.Double)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Media.RadialGradientBrush.MappingMode":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "MappingMode", "Microsoft.UI.Xaml.Media.BrushMappingMode");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).MappingMode;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).MappingMode = (global::Microsoft.UI.Xaml.Media.BrushMappingMode)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Media.RadialGradientBrush.GradientOrigin":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "GradientOrigin", "Windows.Foundation.Point");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).GradientOrigin;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).GradientOrigin = (global::Windows.Foundation.Point)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Media.RadialGradientBrush.InterpolationSpace":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "InterpolationSpace", "Microsoft.UI.Composition.CompositionColorSpace");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).InterpolationSpace;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).InterpolationSpace = (global::Microsoft.UI.Composition.CompositionColorSpace)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Media.RadialGradientBrush.SpreadMethod":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Media.RadialGradientBrush");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "SpreadMethod", "Microsoft.UI.Xaml.Media.GradientSpreadMethod");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).SpreadMethod;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Media.RadialGradientBrush)instance).SpreadMethod = (global::Microsoft.UI.Xaml.Media.GradientSpreadMethod)value;
                        break;
                    }

                case "Prisalin.App.Views.AI.Avatar.AvatarChatPage.ViewModel":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.AI.Avatar.AvatarChatPage");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ViewModel", "Prisalin.App.Views.AI.Avatar.AvatarChatViewModel");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.AI.Avatar.AvatarChatPage)instance).ViewModel;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.RadioButtons.Items":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.RadioButtons");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Items", "System.Collections.Generic.IList`1<Object>");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).Items;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.RadioButtons.MaxColumns":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.RadioButtons");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "MaxColumns", "Int32");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).MaxColumns;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).MaxColumns = (global::System.Int32)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.RadioButtons.SelectedIndex":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.RadioButtons");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "SelectedIndex", "Int32");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).SelectedIndex;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).SelectedIndex = (global::System.Int32)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.RadioButtons.Header":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.RadioButtons");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Header", "Object");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).Header;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).Header = (global::System.Object)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.RadioButtons.HeaderTemplate":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.RadioButtons");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "HeaderTemplate", "Microsoft.UI.Xaml.DataTemplate");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).HeaderTemplate;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).HeaderTemplate = (global::Microsoft.UI.Xaml.DataTemplate)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.RadioButtons.ItemTemplate":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.RadioButtons");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ItemTemplate", "Object");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).ItemTemplate;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).ItemTemplate = (global::System.Object)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.RadioButtons.ItemsSource":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.RadioButtons");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ItemsSource", "Object");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).ItemsSource;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).ItemsSource = (global::System.Object)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.RadioButtons.SelectedItem":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.RadioButtons");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "SelectedItem", "Object");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).SelectedItem;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.RadioButtons)instance).SelectedItem = (global::System.Object)value;
                        break;
                    }

                case "Prisalin.App.Views.AI.Settings.BizAssistantSettingsPage.ViewModel":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.AI.Settings.BizAssistantSettingsPage");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ViewModel", "Prisalin.Core.ViewModels.BizAssistantSettingsViewModel");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.AI.Settings.BizAssistantSettingsPage)instance).ViewModel;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Prisalin.App.Views.AI.Settings.ScheduleListPage.ViewModel":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.AI.Settings.ScheduleListPage");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ViewModel", "Prisalin.Core.ViewModels.ScheduleListViewModel");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.AI.Settings.ScheduleListPage)instance).ViewModel;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Prisalin.App.Views.AI.Settings.ScheduleSecretarySettingsPage.ViewModel":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.AI.Settings.ScheduleSecretarySettingsPage");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ViewModel", "Prisalin.Core.ViewModels.ScheduleSecretarySettingsViewModel");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.AI.Settings.ScheduleSecretarySettingsPage)instance).ViewModel;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.ProgressBar.IsIndeterminate":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "IsIndeterminate", "Boolean");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).IsIndeterminate;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).IsIndeterminate = (global::System.Boolean)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.ProgressBar.ShowError":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ShowError", "Boolean");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowError;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowError = (global::System.Boolean)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.ProgressBar.ShowPaused":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ShowPaused", "Boolean");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowPaused;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowPaused = (global::System.Boolean)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.ProgressBar.TemplateSettings":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressBar");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings");
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).TemplateSettings;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.WebView2.CanGoBack":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.WebView2");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "CanGoBack", "Boolean");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.WebView2)instance).CanGoBack;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.WebView2)instance).CanGoBack = (global::System.Boolean)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.WebView2.CanGoForward":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.WebView2");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "CanGoForward", "Boolean");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.WebView2)instance).CanGoForward;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.WebView2)instance).CanGoForward = (global::System.Boolean)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.WebView2.CoreWebView2":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.WebView2");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "CoreWebView2", "Microsoft.Web.WebView2.Core.CoreWebView2");
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.WebView2)instance).CoreWebView2;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.WebView2.DefaultBackgroundColor":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.WebView2");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "DefaultBackgroundColor", "Windows.UI.Color");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.WebView2)instance).DefaultBackgroundColor;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.WebView2)instance).DefaultBackgroundColor = (global::Windows.UI.Color)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.WebView2.Source":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.WebView2");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Source", "System.Uri");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.WebView2)instance).Source;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.WebView2)instance).Source = (global::System.Uri)value;
                        break;
                    }

                case "Prisalin.App.Views.Apps.AppsPage.ViewModel":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Apps.AppsPage");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ViewModel", "Prisalin.Core.ViewModels.AppsViewModel");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Apps.AppsPage)instance).ViewModel;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.InfoBar.Content":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Content", "Object");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Content;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Content = (global::System.Object)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.InfoBar.Severity":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Severity", "Microsoft.UI.Xaml.Controls.InfoBarSeverity");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Severity;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Severity = (global::Microsoft.UI.Xaml.Controls.InfoBarSeverity)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.InfoBar.IsOpen":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "IsOpen", "Boolean");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsOpen;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsOpen = (global::System.Boolean)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.InfoBar.IsClosable":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "IsClosable", "Boolean");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsClosable;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsClosable = (global::System.Boolean)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.InfoBar.ActionButton":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ActionButton", "Microsoft.UI.Xaml.Controls.Primitives.ButtonBase");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ActionButton;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ActionButton = (global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.InfoBar.CloseButtonCommand":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "CloseButtonCommand", "System.Windows.Input.ICommand");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommand;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommand = (global::System.Windows.Input.ICommand)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.InfoBar.CloseButtonCommandParameter":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "CloseButtonCommandParameter", "Object");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommandParameter;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommandParameter = (global::System.Object)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.InfoBar.CloseButtonStyle":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "CloseButtonStyle", "Microsoft.UI.Xaml.Style");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonStyle;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonStyle = (global::Microsoft.UI.Xaml.Style)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.InfoBar.ContentTemplate":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ContentTemplate", "Microsoft.UI.Xaml.DataTemplate");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ContentTemplate;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ContentTemplate = (global::Microsoft.UI.Xaml.DataTemplate)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.InfoBar.IconSource":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "IconSource", "Microsoft.UI.Xaml.Controls.IconSource");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IconSource;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IconSource = (global::Microsoft.UI.Xaml.Controls.IconSource)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.InfoBar.IsIconVisible":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "IsIconVisible", "Boolean");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsIconVisible;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsIconVisible = (global::System.Boolean)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.InfoBar.Message":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Message", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Message;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Message = (global::System.String)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.InfoBar.TemplateSettings":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).TemplateSettings;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.InfoBar.Title":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Title", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Title;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Title = (global::System.String)value;
                        break;
                    }

                case "Prisalin.App.Views.Auth.RegisterView.ViewModel":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Auth.RegisterView");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ViewModel", "Prisalin.Core.ViewModels.RegisterViewModel");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Auth.RegisterView)instance).ViewModel;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Prisalin.App.Views.Call.CallOverlay.Call":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Call.CallOverlay");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Call", "Prisalin.Core.ViewModels.CallManager");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Call.CallOverlay)instance).Call;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Prisalin.App.Views.Chat.ChatSearchRowTemplateSelector.HeaderTemplate":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Chat.ChatSearchRowTemplateSelector");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "HeaderTemplate", "Microsoft.UI.Xaml.DataTemplate");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Chat.ChatSearchRowTemplateSelector)instance).HeaderTemplate;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.App.Views.Chat.ChatSearchRowTemplateSelector)instance).HeaderTemplate = (global::Microsoft.UI.Xaml.DataTemplate)value;
                        break;
                    }

                case "Prisalin.App.Views.Chat.ChatSearchRowTemplateSelector.ResultTemplate":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Chat.ChatSearchRowTemplateSelector");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ResultTemplate", "Microsoft.UI.Xaml.DataTemplate");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Chat.ChatSearchRowTemplateSelector)instance).ResultTemplate;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.App.Views.Chat.ChatSearchRowTemplateSelector)instance).ResultTemplate = (global::Microsoft.UI.Xaml.DataTemplate)value;
                        break;
                    }

                case "Prisalin.App.Views.Chat.ChatSearchRowTemplateSelector.ResultWithSubtitleTemplate":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Chat.ChatSearchRowTemplateSelector");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ResultWithSubtitleTemplate", "Microsoft.UI.Xaml.DataTemplate");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Chat.ChatSearchRowTemplateSelector)instance).ResultWithSubtitleTemplate;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.App.Views.Chat.ChatSearchRowTemplateSelector)instance).ResultWithSubtitleTemplate = (global::Microsoft.UI.Xaml.DataTemplate)value;
                        break;
                    }

                case "Prisalin.App.Views.Chat.ChatListPage.ViewModel":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Chat.ChatListPage");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ViewModel", "Prisalin.Core.ViewModels.ChatListViewModel");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Chat.ChatListPage)instance).ViewModel;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Prisalin.App.Views.Chat.ChatListPage.SearchVM":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Chat.ChatListPage");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "SearchVM", "Prisalin.Core.ViewModels.ChatSearchViewModel");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Chat.ChatListPage)instance).SearchVM;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Prisalin.App.Controls.ImageGalleryOverlay.IsOpen":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Controls.ImageGalleryOverlay");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "IsOpen", "Boolean");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Controls.ImageGalleryOverlay)instance).IsOpen;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.TeachingTip.IsLightDismissEnabled":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "IsLightDismissEnabled", "Boolean");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).IsLightDismissEnabled;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).IsLightDismissEnabled = (global::System.Boolean)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.TeachingTip.PreferredPlacement":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "PreferredPlacement", "Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).PreferredPlacement;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).PreferredPlacement = (global::Microsoft.UI.Xaml.Controls.TeachingTipPlacementMode)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.TeachingTip.ActionButtonCommand":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ActionButtonCommand", "System.Windows.Input.ICommand");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).ActionButtonCommand;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).ActionButtonCommand = (global::System.Windows.Input.ICommand)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.TeachingTip.ActionButtonCommandParameter":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ActionButtonCommandParameter", "Object");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).ActionButtonCommandParameter;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).ActionButtonCommandParameter = (global::System.Object)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.TeachingTip.ActionButtonContent":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ActionButtonContent", "Object");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).ActionButtonContent;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).ActionButtonContent = (global::System.Object)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.TeachingTip.ActionButtonStyle":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ActionButtonStyle", "Microsoft.UI.Xaml.Style");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).ActionButtonStyle;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).ActionButtonStyle = (global::Microsoft.UI.Xaml.Style)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.TeachingTip.CloseButtonCommand":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "CloseButtonCommand", "System.Windows.Input.ICommand");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).CloseButtonCommand;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).CloseButtonCommand = (global::System.Windows.Input.ICommand)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.TeachingTip.CloseButtonCommandParameter":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "CloseButtonCommandParameter", "Object");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).CloseButtonCommandParameter;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).CloseButtonCommandParameter = (global::System.Object)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.TeachingTip.CloseButtonContent":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "CloseButtonContent", "Object");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).CloseButtonContent;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).CloseButtonContent = (global::System.Object)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.TeachingTip.CloseButtonStyle":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "CloseButtonStyle", "Microsoft.UI.Xaml.Style");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).CloseButtonStyle;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).CloseButtonStyle = (global::Microsoft.UI.Xaml.Style)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.TeachingTip.HeroContent":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "HeroContent", "Microsoft.UI.Xaml.UIElement");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).HeroContent;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).HeroContent = (global::Microsoft.UI.Xaml.UIElement)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.TeachingTip.HeroContentPlacement":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "HeroContentPlacement", "Microsoft.UI.Xaml.Controls.TeachingTipHeroContentPlacementMode");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).HeroContentPlacement;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).HeroContentPlacement = (global::Microsoft.UI.Xaml.Controls.TeachingTipHeroContentPlacementMode)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.TeachingTip.IconSource":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "IconSource", "Microsoft.UI.Xaml.Controls.IconSource");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).IconSource;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).IconSource = (global::Microsoft.UI.Xaml.Controls.IconSource)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.TeachingTip.IsOpen":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "IsOpen", "Boolean");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).IsOpen;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).IsOpen = (global::System.Boolean)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.TeachingTip.PlacementMargin":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "PlacementMargin", "Microsoft.UI.Xaml.Thickness");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).PlacementMargin;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).PlacementMargin = (global::Microsoft.UI.Xaml.Thickness)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.TeachingTip.ShouldConstrainToRootBounds":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ShouldConstrainToRootBounds", "Boolean");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).ShouldConstrainToRootBounds;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).ShouldConstrainToRootBounds = (global::System.Boolean)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.TeachingTip.Subtitle":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Subtitle", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).Subtitle;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).Subtitle = (global::System.String)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.TeachingTip.TailVisibility":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "TailVisibility", "Microsoft.UI.Xaml.Controls.TeachingTipTailVisibility");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).TailVisibility;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).TailVisibility = (global::Microsoft.UI.Xaml.Controls.TeachingTipTailVisibility)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.TeachingTip.Target":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Target", "Microsoft.UI.Xaml.FrameworkElement");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).Target;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).Target = (global::Microsoft.UI.Xaml.FrameworkElement)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.TeachingTip.TemplateSettings":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.TeachingTipTemplateSettings");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).TemplateSettings;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.TeachingTip.Title":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TeachingTip");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Title", "String");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).Title;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.TeachingTip)instance).Title = (global::System.String)value;
                        break;
                    }

                case "Prisalin.App.Views.Chat.ChatPage.ViewModel":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Chat.ChatPage");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ViewModel", "Prisalin.Core.ViewModels.ChatViewModel");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Chat.ChatPage)instance).ViewModel;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Prisalin.App.Views.Chat.ChatPage.OnClose":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Chat.ChatPage");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "OnClose", "System.Action");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Chat.ChatPage)instance).OnClose;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.App.Views.Chat.ChatPage)instance).OnClose = (global::System.Action)value;
                        break;
                    }

                case "Prisalin.App.Views.Chat.ChatPage.OnShowUserDetail":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Chat.ChatPage");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "OnShowUserDetail", "System.Action`1<Int64>");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Chat.ChatPage)instance).OnShowUserDetail;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.App.Views.Chat.ChatPage)instance).OnShowUserDetail = (global::System.Action<global::System.Int64>)value;
                        break;
                    }

                case "Prisalin.App.Views.Chat.ChatPage.OnShowGroupDetail":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Chat.ChatPage");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "OnShowGroupDetail", "System.Action`1<Int64>");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Chat.ChatPage)instance).OnShowGroupDetail;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.App.Views.Chat.ChatPage)instance).OnShowGroupDetail = (global::System.Action<global::System.Int64>)value;
                        break;
                    }

                case "Prisalin.App.Views.Chat.ChatPage.OnShowAssistantSettings":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Chat.ChatPage");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "OnShowAssistantSettings", "System.Action`1<String>");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Chat.ChatPage)instance).OnShowAssistantSettings;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.App.Views.Chat.ChatPage)instance).OnShowAssistantSettings = (global::System.Action<global::System.String>)value;
                        break;
                    }

                case "Prisalin.App.Views.Chat.ChatPage.OnShowAssistantSchedule":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Chat.ChatPage");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "OnShowAssistantSchedule", "System.Action");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Chat.ChatPage)instance).OnShowAssistantSchedule;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.App.Views.Chat.ChatPage)instance).OnShowAssistantSchedule = (global::System.Action)value;
                        break;
                    }

                case "Prisalin.App.Views.Chat.ChatPage.ShowBackButton":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Chat.ChatPage");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ShowBackButton", "Boolean");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Chat.ChatPage)instance).ShowBackButton;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.App.Views.Chat.ChatPage)instance).ShowBackButton = (global::System.Boolean)value;
                        break;
                    }

                case "Prisalin.App.Views.Contacts.AddFriendPage.ViewModel":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Contacts.AddFriendPage");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ViewModel", "Prisalin.Core.ViewModels.AddFriendViewModel");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Contacts.AddFriendPage)instance).ViewModel;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Prisalin.App.Views.Contacts.ContactDetailPage.ViewModel":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Contacts.ContactDetailPage");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ViewModel", "Prisalin.Core.ViewModels.ContactDetailViewModel");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Contacts.ContactDetailPage)instance).ViewModel;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Prisalin.App.Views.Contacts.ContactDetailPage.ShowBackButton":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Contacts.ContactDetailPage");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ShowBackButton", "Boolean");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Contacts.ContactDetailPage)instance).ShowBackButton;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.App.Views.Contacts.ContactDetailPage)instance).ShowBackButton = (global::System.Boolean)value;
                        break;
                    }

                case "Prisalin.App.Views.Contacts.ContactsPage.ViewModel":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Contacts.ContactsPage");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ViewModel", "Prisalin.Core.ViewModels.ContactsViewModel");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Contacts.ContactsPage)instance).ViewModel;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Prisalin.App.Views.Contacts.MemberGridItemTemplateSelector.MemberTemplate":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Contacts.MemberGridItemTemplateSelector");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "MemberTemplate", "Microsoft.UI.Xaml.DataTemplate");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Contacts.MemberGridItemTemplateSelector)instance).MemberTemplate;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.App.Views.Contacts.MemberGridItemTemplateSelector)instance).MemberTemplate = (global::Microsoft.UI.Xaml.DataTemplate)value;
                        break;
                    }

                case "Prisalin.App.Views.Contacts.MemberGridItemTemplateSelector.AddTemplate":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Contacts.MemberGridItemTemplateSelector");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "AddTemplate", "Microsoft.UI.Xaml.DataTemplate");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Contacts.MemberGridItemTemplateSelector)instance).AddTemplate;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.App.Views.Contacts.MemberGridItemTemplateSelector)instance).AddTemplate = (global::Microsoft.UI.Xaml.DataTemplate)value;
                        break;
                    }

                case "Prisalin.App.Views.Contacts.MemberGridItemTemplateSelector.RemoveToggleTemplate":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Contacts.MemberGridItemTemplateSelector");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "RemoveToggleTemplate", "Microsoft.UI.Xaml.DataTemplate");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Contacts.MemberGridItemTemplateSelector)instance).RemoveToggleTemplate;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.App.Views.Contacts.MemberGridItemTemplateSelector)instance).RemoveToggleTemplate = (global::Microsoft.UI.Xaml.DataTemplate)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.ItemsRepeater.ItemTemplate":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ItemTemplate", "Object");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).ItemTemplate;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).ItemTemplate = (global::System.Object)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.ItemsRepeater.Layout":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Layout", "Microsoft.UI.Xaml.Controls.Layout");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).Layout;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).Layout = (global::Microsoft.UI.Xaml.Controls.Layout)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.ItemsRepeater.Background":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Background", "Microsoft.UI.Xaml.Media.Brush");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).Background;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).Background = (global::Microsoft.UI.Xaml.Media.Brush)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.ItemsRepeater.HorizontalCacheLength":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "HorizontalCacheLength", "Double");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).HorizontalCacheLength;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).HorizontalCacheLength = (global::System.Double)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.ItemsRepeater.ItemTransitionProvider":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ItemTransitionProvider", "Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).ItemTransitionProvider;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).ItemTransitionProvider = (global::Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.ItemsRepeater.ItemsSource":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ItemsSource", "Object");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).ItemsSource;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).ItemsSource = (global::System.Object)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.ItemsRepeater.ItemsSourceView":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ItemsSourceView", "Microsoft.UI.Xaml.Controls.ItemsSourceView");
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).ItemsSourceView;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.ItemsRepeater.VerticalCacheLength":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "VerticalCacheLength", "Double");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).VerticalCacheLength;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).VerticalCacheLength = (global::System.Double)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.UniformGridLayout.MinItemWidth":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UniformGridLayout");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "MinItemWidth", "Double");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).MinItemWidth;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).MinItemWidth = (global::System.Double)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.UniformGridLayout.MinItemHeight":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UniformGridLayout");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "MinItemHeight", "Double");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).MinItemHeight;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).MinItemHeight = (global::System.Double)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.UniformGridLayout.MinRowSpacing":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UniformGridLayout");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "MinRowSpacing", "Double");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).MinRowSpacing;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).MinRowSpacing = (global::System.Double)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.UniformGridLayout.MinColumnSpacing":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UniformGridLayout");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "MinColumnSpacing", "Double");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).MinColumnSpacing;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).MinColumnSpacing = (global::System.Double)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.UniformGridLayout.ItemsStretch":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UniformGridLayout");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ItemsStretch", "Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).ItemsStretch;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).ItemsStretch = (global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.UniformGridLayout.ItemsJustification":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UniformGridLayout");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ItemsJustification", "Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).ItemsJustification;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).ItemsJustification = (global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.UniformGridLayout.MaximumRowsOrColumns":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UniformGridLayout");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "MaximumRowsOrColumns", "Int32");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).MaximumRowsOrColumns;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).MaximumRowsOrColumns = (global::System.Int32)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.UniformGridLayout.Orientation":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UniformGridLayout");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Orientation", "Microsoft.UI.Xaml.Controls.Orientation");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).Orientation;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.UniformGridLayout)instance).Orientation = (global::Microsoft.UI.Xaml.Controls.Orientation)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.Layout.IndexBasedLayoutOrientation":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Layout");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "IndexBasedLayoutOrientation", "Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation");
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.Layout)instance).IndexBasedLayoutOrientation;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Prisalin.App.Views.Contacts.GroupInfoPage.ViewModel":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Contacts.GroupInfoPage");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ViewModel", "Prisalin.Core.ViewModels.GroupInfoViewModel");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Contacts.GroupInfoPage)instance).ViewModel;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Prisalin.App.Views.Contacts.GroupListPage.Groups":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Contacts.GroupListPage");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Groups", "System.Collections.ObjectModel.ObservableCollection`1<Prisalin.Core.Database.GroupRecord>");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Contacts.GroupListPage)instance).Groups;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Prisalin.Core.Database.GroupRecord.selfId":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.Core.Database.GroupRecord");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "selfId", "Int64");
                        xamlMember.Getter = (instance) => ((global::Prisalin.Core.Database.GroupRecord)instance).selfId;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.Core.Database.GroupRecord)instance).selfId = (global::System.Int64)value;
                        break;
                    }

                case "Prisalin.Core.Database.GroupRecord.groupId":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.Core.Database.GroupRecord");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "groupId", "Int64");
                        xamlMember.Getter = (instance) => ((global::Prisalin.Core.Database.GroupRecord)instance).groupId;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.Core.Database.GroupRecord)instance).groupId = (global::System.Int64)value;
                        break;
                    }

                case "Prisalin.Core.Database.GroupRecord.name":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.Core.Database.GroupRecord");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "name", "String");
                        xamlMember.Getter = (instance) => ((global::Prisalin.Core.Database.GroupRecord)instance).name;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.Core.Database.GroupRecord)instance).name = (global::System.String)value;
                        break;
                    }

                case "Prisalin.Core.Database.GroupRecord.headImage":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.Core.Database.GroupRecord");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "headImage", "String");
                        xamlMember.Getter = (instance) => ((global::Prisalin.Core.Database.GroupRecord)instance).headImage;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.Core.Database.GroupRecord)instance).headImage = (global::System.String)value;
                        break;
                    }

                case "Prisalin.Core.Database.GroupRecord.headImageThumb":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.Core.Database.GroupRecord");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "headImageThumb", "String");
                        xamlMember.Getter = (instance) => ((global::Prisalin.Core.Database.GroupRecord)instance).headImageThumb;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.Core.Database.GroupRecord)instance).headImageThumb = (global::System.String)value;
                        break;
                    }

                case "Prisalin.Core.Database.GroupRecord.notice":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.Core.Database.GroupRecord");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "notice", "String");
                        xamlMember.Getter = (instance) => ((global::Prisalin.Core.Database.GroupRecord)instance).notice;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.Core.Database.GroupRecord)instance).notice = (global::System.String)value;
                        break;
                    }

                case "Prisalin.Core.Database.GroupRecord.ownerId":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.Core.Database.GroupRecord");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ownerId", "Int64");
                        xamlMember.Getter = (instance) => ((global::Prisalin.Core.Database.GroupRecord)instance).ownerId;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.Core.Database.GroupRecord)instance).ownerId = (global::System.Int64)value;
                        break;
                    }

                case "Prisalin.Core.Database.GroupRecord.dissolved":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.Core.Database.GroupRecord");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "dissolved", "Boolean");
                        xamlMember.Getter = (instance) => ((global::Prisalin.Core.Database.GroupRecord)instance).dissolved;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.Core.Database.GroupRecord)instance).dissolved = (global::System.Boolean)value;
                        break;
                    }

                case "Prisalin.Core.Database.GroupRecord.quit":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.Core.Database.GroupRecord");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "quit", "Boolean");
                        xamlMember.Getter = (instance) => ((global::Prisalin.Core.Database.GroupRecord)instance).quit;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.Core.Database.GroupRecord)instance).quit = (global::System.Boolean)value;
                        break;
                    }

                case "Prisalin.Core.Database.GroupRecord.allMuted":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.Core.Database.GroupRecord");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "allMuted", "Boolean");
                        xamlMember.Getter = (instance) => ((global::Prisalin.Core.Database.GroupRecord)instance).allMuted;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.Core.Database.GroupRecord)instance).allMuted = (global::System.Boolean)value;
                        break;
                    }

                case "Prisalin.Core.Database.GroupRecord.topMessageJson":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.Core.Database.GroupRecord");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "topMessageJson", "String");
                        xamlMember.Getter = (instance) => ((global::Prisalin.Core.Database.GroupRecord)instance).topMessageJson;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.Core.Database.GroupRecord)instance).topMessageJson = (global::System.String)value;
                        break;
                    }

                case "Prisalin.Core.Database.GroupRecord.isDnd":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.Core.Database.GroupRecord");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "isDnd", "Boolean");
                        xamlMember.Getter = (instance) => ((global::Prisalin.Core.Database.GroupRecord)instance).isDnd;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.Core.Database.GroupRecord)instance).isDnd = (global::System.Boolean)value;
                        break;
                    }

                case "Prisalin.Core.Database.GroupRecord.avatarURL":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.Core.Database.GroupRecord");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "avatarURL", "String");
                        xamlMember.Getter = (instance) => ((global::Prisalin.Core.Database.GroupRecord)instance).avatarURL;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Prisalin.App.Views.Contacts.NewFriendsPage.ViewModel":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Contacts.NewFriendsPage");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ViewModel", "Prisalin.Core.ViewModels.NewFriendsViewModel");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Contacts.NewFriendsPage)instance).ViewModel;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.StackLayout.Orientation":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.StackLayout");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Orientation", "Microsoft.UI.Xaml.Controls.Orientation");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.StackLayout)instance).Orientation;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.StackLayout)instance).Orientation = (global::Microsoft.UI.Xaml.Controls.Orientation)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.StackLayout.Spacing":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.StackLayout");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Spacing", "Double");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.StackLayout)instance).Spacing;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.StackLayout)instance).Spacing = (global::System.Double)value;
                        break;
                    }

                case "Prisalin.App.Views.Contacts.NewGroupPage.ViewModel":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Contacts.NewGroupPage");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ViewModel", "Prisalin.Core.ViewModels.NewGroupViewModel");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Contacts.NewGroupPage)instance).ViewModel;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Prisalin.App.Views.LoginPage.ViewModel":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.LoginPage");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ViewModel", "Prisalin.Core.ViewModels.LoginViewModel");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.LoginPage)instance).ViewModel;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Prisalin.App.Views.Plaza.PlazaPostCard.Post":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Plaza.PlazaPostCard");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Post", "Prisalin.Core.Database.MomentRecord");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Plaza.PlazaPostCard)instance).Post;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.App.Views.Plaza.PlazaPostCard)instance).Post = (global::Prisalin.Core.Database.MomentRecord)value;
                        break;
                    }

                case "Prisalin.App.Views.Plaza.PlazaPostCard.ShowAddFriend":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Plaza.PlazaPostCard");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ShowAddFriend", "Boolean");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Plaza.PlazaPostCard)instance).ShowAddFriend;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.App.Views.Plaza.PlazaPostCard)instance).ShowAddFriend = (global::System.Boolean)value;
                        break;
                    }

                case "Prisalin.App.Views.Plaza.PlazaPostCard.Applied":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Plaza.PlazaPostCard");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Applied", "Boolean");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Plaza.PlazaPostCard)instance).Applied;
                        xamlMember.Setter = (instance, value) => ((global::Prisalin.App.Views.Plaza.PlazaPostCard)instance).Applied = (global::System.Boolean)value;
                        break;
                    }

                case "Prisalin.App.Views.Plaza.PlazaPage.FeedVM":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Plaza.PlazaPage");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "FeedVM", "Prisalin.Core.ViewModels.PlazaFeedViewModel");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Plaza.PlazaPage)instance).FeedVM;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Prisalin.App.Views.Plaza.PlazaPage.FriendsVM":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Plaza.PlazaPage");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "FriendsVM", "Prisalin.Core.ViewModels.PlazaFriendsViewModel");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Plaza.PlazaPage)instance).FriendsVM;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Prisalin.App.Views.Plaza.PlazaPage.MyVM":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Plaza.PlazaPage");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "MyVM", "Prisalin.Core.ViewModels.PlazaMyViewModel");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Plaza.PlazaPage)instance).MyVM;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Prisalin.App.Views.Plaza.PlazaPublishDialog.Published":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Plaza.PlazaPublishDialog");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Published", "Boolean");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Plaza.PlazaPublishDialog)instance).Published;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Prisalin.App.Views.Plaza.ReportDialog.Submitted":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Plaza.ReportDialog");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Submitted", "Boolean");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Plaza.ReportDialog)instance).Submitted;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Prisalin.App.Views.Settings.ProfileEditView.ViewModel":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Settings.ProfileEditView");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "ViewModel", "Prisalin.Core.ViewModels.ProfileEditViewModel");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Settings.ProfileEditView)instance).ViewModel;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Prisalin.App.Views.Settings.ProfileEditView.BindViewModel":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Prisalin.App.Views.Settings.ProfileEditView");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "BindViewModel", "Prisalin.Core.ViewModels.ContactBindViewModel");
                        xamlMember.Getter = (instance) => ((global::Prisalin.App.Views.Settings.ProfileEditView)instance).BindViewModel;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Children":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Children", "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>");
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).Children;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Content":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Content", "Object");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).Content;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).Content = (global::System.Object)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Depth":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Depth", "Int32");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).Depth;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.TreeViewNode.HasChildren":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "HasChildren", "Boolean");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).HasChildren;
                        xamlMember.SetIsReadOnly();
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.TreeViewNode.HasUnrealizedChildren":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "HasUnrealizedChildren", "Boolean");
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).HasUnrealizedChildren;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).HasUnrealizedChildren = (global::System.Boolean)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.TreeViewNode.IsExpanded":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "IsExpanded", "Boolean");
                        xamlMember.SetIsDependencyProperty();
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).IsExpanded;
                        xamlMember.Setter = (instance, value) => ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).IsExpanded = (global::System.Boolean)value;
                        break;
                    }

                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Parent":
                    {
                        var xamlTypeInfo = (global::Microsoft.UI.Xaml.Markup.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                        xamlMember = new global::Microsoft.UI.Xaml.Markup.XamlMember(this, "Parent", "Microsoft.UI.Xaml.Controls.TreeViewNode");
                        xamlMember.Getter = (instance) => ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).Parent;
                        xamlMember.SetIsReadOnly();
                        break;
                    }
                }
                return xamlMember;
        }
    }
}

#pragma warning restore 1591
