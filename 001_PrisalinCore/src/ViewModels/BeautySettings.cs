/*
 * An immutable value object for beauty settings. The constructor normalizes every field into
 * range, and each With* method returns a new instance with one field changed, so an instance never
 * holds an out-of-range value. WithPreset changes only the base fields of the current settings.
 * OfPreset builds a full default instance for a preset, and MatchedPreset maps the current values
 * back to a preset. Equality and hashing cover all thirteen fields, so instances compare by value.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Prisalin.Core.Ai;

namespace Prisalin.Core.ViewModels;

/// <summary>美颜设置（不可变）：
/// 开关 + 风格(光滑/自然) + 三档滑杆(0..9) + 滤镜ID(0..4) + 美颜引擎(标准/高级) + 六项高级整形(0..100)。
///
/// 取值口径：style 0=光滑 1=自然；三档 0..9；
///   engine 0=标准 / 1=高级；filter 0=无 / 1=清新 / 2=暖调 / 3=冷调 / 4=白嫩；
///   高级六项 0=放大眼睛 / 1=瘦脸 / 2=V脸 / 3=瘦鼻 / 4=亮眼 / 5=牙齿美白 0..100。
/// </summary>
public sealed class BeautySettings : IEquatable<BeautySettings>
{
    // 0..9 滑杆档位上限。
    public const int MaxLevel = 9;

    // 风格：光滑 / 自然。
    public const int StyleSmooth = 0;
    public const int StyleNatural = 1;

    // 引擎：标准 / 高级。
    public const int EngineLite = 0;
    public const int EnginePro = 1;

    // 六项高级参数 index。
    public const int ProEnlargeEye = 0;
    public const int ProThinFace = 1;
    public const int ProVFace = 2;
    public const int ProThinNose = 3;
    public const int ProEyeLighten = 4;
    public const int ProToothWhiten = 5;
    /// <summary>
    /// The number of Pro* indices. Valid indices run from 0 to ProParamCount - 1, and WithProParam
    /// and ProValue ignore any other index.
    /// </summary>
    public const int ProParamCount = 6;
    public const int ProMax = 100;

    // 滤镜 5 档 0..4。
    public const int FilterNone = 0;
    public const int FilterFresh = 1;
    public const int FilterWarm = 2;
    public const int FilterCool = 3;
    public const int FilterFair = 4;
    /// <summary>
    /// An exclusive upper bound: ClampFilter accepts 0..4 and turns anything else into FilterNone.
    /// </summary>
    public const int FilterCount = 5;

    /// <summary>总开关。</summary>
    public bool Enabled { get; }
    /// <summary>光滑 / 自然。</summary>
    public int Style { get; }
    /// <summary>美颜 0..9。</summary>
    public int BeautyLevel { get; }
    /// <summary>美白 0..9。</summary>
    public int WhitenessLevel { get; }
    /// <summary>红润 0..9。</summary>
    public int RuddyLevel { get; }
    /// <summary>滤镜 0..4。</summary>
    public int Filter { get; }

    /// <summary>美颜引擎 0..1（0=标准 / 1=高级）。</summary>
    public int Engine { get; }
    /// <summary>放大眼睛 0..100。</summary>
    public int EnlargeEye { get; }
    /// <summary>瘦脸 0..100。</summary>
    public int ThinFace { get; }
    /// <summary>V脸 0..100。</summary>
    public int VFace { get; }
    /// <summary>瘦鼻 0..100。</summary>
    public int ThinNose { get; }
    /// <summary>亮眼 0..100。</summary>
    public int EyeLighten { get; }
    /// <summary>牙齿美白 0..100。</summary>
    public int ToothWhiten { get; }

    /// <summary>
    /// Fields are normalized in two ways. Levels and pro values are clamped to the nearest bound:
    /// 12 becomes 9, -5 becomes 0, 150 becomes 100. Style, engine and filter fall back to their
    /// default on any unknown value: style 7 becomes smooth, engine 3 becomes lite, filter 5
    /// becomes none.
    /// </summary>
    public BeautySettings(bool enabled, int style, int beautyLevel, int whitenessLevel, int ruddyLevel,
                          int filter = FilterNone, int engine = EngineLite,
                          int enlargeEye = 0, int thinFace = 0, int vFace = 0,
                          int thinNose = 0, int eyeLighten = 0, int toothWhiten = 0)
    {
        Enabled = enabled;
        Style = ClampStyle(style);
        BeautyLevel = ClampLevel(beautyLevel);
        WhitenessLevel = ClampLevel(whitenessLevel);
        RuddyLevel = ClampLevel(ruddyLevel);
        Filter = ClampFilter(filter);
        // Any value other than EnginePro, including negatives, becomes EngineLite.
        Engine = engine == EnginePro ? EnginePro : EngineLite;
        EnlargeEye = ClampPro(enlargeEye);
        ThinFace = ClampPro(thinFace);
        VFace = ClampPro(vFace);
        ThinNose = ClampPro(thinNose);
        EyeLighten = ClampPro(eyeLighten);
        ToothWhiten = ClampPro(toothWhiten);
    }

    /// <summary>套档位预设：
    ///   off = {enabled=false,b=3,w=3,r=1}
    ///   natural = {enabled=true,b=3,w=3,r=1}
    ///   standard = {enabled=true,b=5,w=4,r=2}
    ///   strong = {enabled=true,b=7,w=6,r=4}
    /// 风格一律置为自然；滤镜、引擎、高级整形项保持当前值不变。</summary>
    public BeautySettings WithPreset(Preset p) => p switch
    {
        Preset.Off      => WithBase(false, 3, 3, 1),
        Preset.Natural  => WithBase(true,  3, 3, 1),
        Preset.Standard => WithBase(true,  5, 4, 2),
        Preset.Strong   => WithBase(true,  7, 6, 4),
        _               => WithBase(true,  3, 3, 1),
    };

    /// <summary>
    /// Style is forced to natural and the base values are replaced. Filter, engine and the six pro
    /// values are copied from this instance. So Strong applied to settings with filter 2 keeps
    /// filter 2.
    /// </summary>
    private BeautySettings WithBase(bool en, int b, int w, int r) => new BeautySettings(en, StyleNatural, b, w, r, Filter, Engine, EnlargeEye, ThinFace, VFace, ThinNose, EyeLighten, ToothWhiten);

    /// <summary>预设对应的完整设置（风格自然、无滤镜、标准引擎、整形全 0）；也用于反算匹配。</summary>
    public static BeautySettings OfPreset(Preset p) => p switch
    {
        Preset.Off      => new BeautySettings(false, StyleNatural, 3, 3, 1, FilterNone, EngineLite, 0, 0, 0, 0, 0, 0),
        Preset.Natural  => new BeautySettings(true,  StyleNatural, 3, 3, 1, FilterNone, EngineLite, 0, 0, 0, 0, 0, 0),
        Preset.Standard => new BeautySettings(true,  StyleNatural, 5, 4, 2, FilterNone, EngineLite, 0, 0, 0, 0, 0, 0),
        Preset.Strong   => new BeautySettings(true,  StyleNatural, 7, 6, 4, FilterNone, EngineLite, 0, 0, 0, 0, 0, 0),
        _               => new BeautySettings(true,  StyleNatural, 3, 3, 1, FilterNone, EngineLite, 0, 0, 0, 0, 0, 0),
    };

    /// <summary>从当前值反算匹配的 preset（OFF / NATURAL / STANDARD / STRONG / null）。
    /// 关闭即 Off；否则用 enabled + beautyLevel + whitenessLevel + ruddyLevel + style 五字段做等值匹配（filter/engine/整形不计）；
    /// 失配返回 null。顺序：natural → standard → strong。</summary>
    public Preset? MatchedPreset()
    {
        // When disabled, the result is Off whatever the levels are, even though Off's own levels
        // are 3/3/1.
        if (!Enabled) return Preset.Off;
        // The probe keeps only the five base fields and lets filter, engine and pro values default
        // to none, lite and 0, so it can be compared with OfPreset's full instances through
        // Equals. Enabled, natural, 5/4/2 with filter 3 still matches Standard. The same levels in
        // smooth style match nothing and return null.
        var probe = new BeautySettings(Enabled, Style, BeautyLevel, WhitenessLevel, RuddyLevel);
        if (probe.Equals(OfPreset(Preset.Natural)))  return Preset.Natural;
        if (probe.Equals(OfPreset(Preset.Standard))) return Preset.Standard;
        if (probe.Equals(OfPreset(Preset.Strong)))   return Preset.Strong;
        return null;
    }

    /// <summary>普通用户默认：开启 / 自然 / 3/3/1。</summary>
    public static BeautySettings NormalDefaults() => OfPreset(Preset.Natural);
    /// <summary>VIP 用户默认：开启 / 自然 / 5/4/2。</summary>
    public static BeautySettings VipDefaults() => OfPreset(Preset.Standard);

    /// <summary>
    /// Each With* builds a fresh instance through the constructor, so its argument is normalized
    /// too: WithBeautyLevel(-1) stores 0 and WithFilter(9) stores FilterNone.
    /// </summary>
    public BeautySettings WithEnabled(bool v) => new BeautySettings(v, Style, BeautyLevel, WhitenessLevel, RuddyLevel, Filter, Engine, EnlargeEye, ThinFace, VFace, ThinNose, EyeLighten, ToothWhiten);
    public BeautySettings WithStyle(int v) => new BeautySettings(Enabled, v, BeautyLevel, WhitenessLevel, RuddyLevel, Filter, Engine, EnlargeEye, ThinFace, VFace, ThinNose, EyeLighten, ToothWhiten);
    public BeautySettings WithBeautyLevel(int v) => new BeautySettings(Enabled, Style, v, WhitenessLevel, RuddyLevel, Filter, Engine, EnlargeEye, ThinFace, VFace, ThinNose, EyeLighten, ToothWhiten);
    public BeautySettings WithWhitenessLevel(int v) => new BeautySettings(Enabled, Style, BeautyLevel, v, RuddyLevel, Filter, Engine, EnlargeEye, ThinFace, VFace, ThinNose, EyeLighten, ToothWhiten);
    public BeautySettings WithRuddyLevel(int v) => new BeautySettings(Enabled, Style, BeautyLevel, WhitenessLevel, v, Filter, Engine, EnlargeEye, ThinFace, VFace, ThinNose, EyeLighten, ToothWhiten);
    public BeautySettings WithFilter(int v) => new BeautySettings(Enabled, Style, BeautyLevel, WhitenessLevel, RuddyLevel, v, Engine, EnlargeEye, ThinFace, VFace, ThinNose, EyeLighten, ToothWhiten);
    public BeautySettings WithEngine(int v) => new BeautySettings(Enabled, Style, BeautyLevel, WhitenessLevel, RuddyLevel, Filter, v, EnlargeEye, ThinFace, VFace, ThinNose, EyeLighten, ToothWhiten);

    /// <summary>设置单个高级参数（param = Pro* 索引 0..5）。非法 param 不改任何值。</summary>
    public BeautySettings WithProParam(int param, int value)
    {
        // The locals start from the current values. An unknown index therefore yields a new
        // instance equal to this one.
        int ee = EnlargeEye, tf = ThinFace, vf = VFace, tn = ThinNose, el = EyeLighten, tw = ToothWhiten;
        switch (param)
        {
            case ProEnlargeEye: ee = value; break;
            case ProThinFace:   tf = value; break;
            case ProVFace:      vf = value; break;
            case ProThinNose:   tn = value; break;
            case ProEyeLighten: el = value; break;
            case ProToothWhiten:tw = value; break;
        }
        // The value is clamped by the constructor, so WithProParam(ProThinFace, 250) stores 100.
        return new BeautySettings(Enabled, Style, BeautyLevel, WhitenessLevel, RuddyLevel, Filter, Engine, ee, tf, vf, tn, el, tw);
    }

    /// <summary>按 Pro* 索引取高级参数值；非法 param 返回 0。</summary>
    public int ProValue(int param) => param switch
    {
        ProEnlargeEye => EnlargeEye,
        ProThinFace    => ThinFace,
        ProVFace       => VFace,
        ProThinNose    => ThinNose,
        ProEyeLighten  => EyeLighten,
        ProToothWhiten => ToothWhiten,
        _ => 0,
    };

    /// <summary>
    /// Used for the three 0..MaxLevel sliders.
    /// </summary>
    private static int ClampLevel(int v) => v < 0 ? 0 : (v > MaxLevel ? MaxLevel : v);
    private static int ClampPro(int v)   => v < 0 ? 0 : (v > ProMax ? ProMax : v);
    /// <summary>
    /// Only StyleNatural survives. Every other value maps to StyleSmooth.
    /// </summary>
    private static int ClampStyle(int v) => v == StyleNatural ? StyleNatural : StyleSmooth;
    private static int ClampFilter(int v) => (v >= 0 && v < FilterCount) ? v : FilterNone;

    /// <summary>
    /// Compares every field. GetHashCode hashes the same fields, and the two must stay in step so
    /// that equal instances hash alike.
    /// </summary>
    public bool Equals(BeautySettings? b) =>
        b != null && Enabled == b.Enabled && Style == b.Style
        && BeautyLevel == b.BeautyLevel && WhitenessLevel == b.WhitenessLevel && RuddyLevel == b.RuddyLevel
        && Filter == b.Filter && Engine == b.Engine
        && EnlargeEye == b.EnlargeEye && ThinFace == b.ThinFace && VFace == b.VFace
        && ThinNose == b.ThinNose && EyeLighten == b.EyeLighten && ToothWhiten == b.ToothWhiten;

    /// <summary>
    /// A null argument or an object of another type gives false.
    /// </summary>
    public override bool Equals(object? o) => Equals(o as BeautySettings);

    /// <summary>
    /// Mixes the same thirteen fields in the same order as Equals.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Enabled);
        hash.Add(Style);
        hash.Add(BeautyLevel);
        hash.Add(WhitenessLevel);
        hash.Add(RuddyLevel);
        hash.Add(Filter);
        hash.Add(Engine);
        hash.Add(EnlargeEye);
        hash.Add(ThinFace);
        hash.Add(VFace);
        hash.Add(ThinNose);
        hash.Add(EyeLighten);
        hash.Add(ToothWhiten);
        return hash.ToHashCode();
    }

    /// <summary>
    /// The doubled braces print literal braces around the field list.
    /// </summary>
    public override string ToString() =>
        $"BeautySettings{{en={Enabled} style={Style} b={BeautyLevel} w={WhitenessLevel} r={RuddyLevel} " +
        $"filter={Filter} engine={Engine} pro=[eye={EnlargeEye} thinFace={ThinFace} vFace={VFace} " +
        $"nose={ThinNose} eyeLighten={EyeLighten} tooth={ToothWhiten}]}}";

    /// <summary>档位预设 4 档之一，对应 OfPreset。</summary>
    public enum Preset { Off, Natural, Standard, Strong }
}
