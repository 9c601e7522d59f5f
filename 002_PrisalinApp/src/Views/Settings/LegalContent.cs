/*
 * Supplies the user agreement and privacy policy text as titles plus ordered arrays of (heading,
 * body) pairs, with each string fetched through Loc.T by resource key. Nothing is stored. Every
 * property read does fresh lookups, and each read of a section array also allocates a new array,
 * so callers such as LegalPage get whatever Loc.T returns at that moment. Array order is the
 * display order.
 */
namespace Prisalin.App.Views.Settings;

/// <summary>
/// 服务协议与隐私政策的标题与分节正文（均取自本地化资源）。
/// Agreement / privacy copy: titles and (heading, paragraph) sections from localized resources.
/// </summary>
internal static class LegalContent
{
    /// <summary>
    /// Title strings are expression-bodied, so each read calls Loc.T again instead of keeping a
    /// value from type initialization.
    /// </summary>
    public static string TosTitle => Prisalin.App.Platform.Loc.T("legal.agreement_title");
    public static string PrivacyTitle => Prisalin.App.Platform.Loc.T("legal.privacy_title");
    /// <summary>
    /// The subtitle comes from the privacy update-date key, and LegalPage places it only under the
    /// privacy title.
    /// </summary>
    public static string PrivacySubtitle => Prisalin.App.Platform.Loc.T("legal.privacy_update_date");

    // (heading , paragraph)
    public static (string Head, string Body)[] Tos
    {
        // Builds an 11-element array holding agreement sections one through eleven in order. A
        // caller that keeps the array keeps the strings from that read, not later ones.
        get
        {
            return new[]
            {
                (Prisalin.App.Platform.Loc.T("legal.sec1_title"), Prisalin.App.Platform.Loc.T("legal.sec1_body")),
                (Prisalin.App.Platform.Loc.T("legal.sec2_title"), Prisalin.App.Platform.Loc.T("legal.sec2_body")),
                (Prisalin.App.Platform.Loc.T("legal.sec3_title"), Prisalin.App.Platform.Loc.T("legal.sec3_body")),
                (Prisalin.App.Platform.Loc.T("legal.sec4_title"), Prisalin.App.Platform.Loc.T("legal.sec4_body")),
                (Prisalin.App.Platform.Loc.T("legal.sec5_title"), Prisalin.App.Platform.Loc.T("win.about.legal.tos5_body")),
                (Prisalin.App.Platform.Loc.T("win.about.legal.tos6_title"), Prisalin.App.Platform.Loc.T("win.about.legal.tos6_body")),
                (Prisalin.App.Platform.Loc.T("win.about.legal.tos7_title"), Prisalin.App.Platform.Loc.T("win.about.legal.tos7_body")),
                (Prisalin.App.Platform.Loc.T("win.about.legal.tos8_title"), Prisalin.App.Platform.Loc.T("win.about.legal.tos8_body")),
                (Prisalin.App.Platform.Loc.T("win.about.legal.tos9_title"), Prisalin.App.Platform.Loc.T("win.about.legal.tos9_body")),
                (Prisalin.App.Platform.Loc.T("win.about.legal.tos10_title"), Prisalin.App.Platform.Loc.T("win.about.legal.tos10_body")),
                (Prisalin.App.Platform.Loc.T("win.about.legal.tos11_title"), Prisalin.App.Platform.Loc.T("win.about.legal.tos11_body")),
            };
        }
    }

    // 隐私政策正文（引言 + §1 ~ §8）。
    public static (string Head, string Body)[] Privacy
    {
        // Returns 9 pairs: an introduction followed by sections one to eight. As with Tos, a new
        // array is built on each get, so changing an element affects only that caller's copy.
        get
        {
            return new[]
            {
                (Prisalin.App.Platform.Loc.T("win.about.legal.priv_intro_title"), Prisalin.App.Platform.Loc.T("win.about.legal.priv_intro_body")),
                (Prisalin.App.Platform.Loc.T("legal.priv1_title"), Prisalin.App.Platform.Loc.T("win.about.legal.priv1_body")),
                (Prisalin.App.Platform.Loc.T("win.about.legal.priv2_title"), Prisalin.App.Platform.Loc.T("win.about.legal.priv2_body")),
                (Prisalin.App.Platform.Loc.T("win.about.legal.priv3_title"), Prisalin.App.Platform.Loc.T("win.about.legal.priv3_body")),
                (Prisalin.App.Platform.Loc.T("win.about.legal.priv4_title"), Prisalin.App.Platform.Loc.T("win.about.legal.priv4_body")),
                (Prisalin.App.Platform.Loc.T("legal.priv5_title"), Prisalin.App.Platform.Loc.T("win.about.legal.priv5_body")),
                (Prisalin.App.Platform.Loc.T("win.about.legal.priv6_title"), Prisalin.App.Platform.Loc.T("win.about.legal.priv6_body")),
                (Prisalin.App.Platform.Loc.T("win.about.legal.priv7_title"), Prisalin.App.Platform.Loc.T("win.about.legal.priv7_body")),
                (Prisalin.App.Platform.Loc.T("legal.priv8_title"), Prisalin.App.Platform.Loc.T("win.about.legal.priv8_body")),
            };
        }
    }
}
