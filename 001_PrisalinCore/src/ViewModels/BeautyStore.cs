/*
 * Keeps one process-wide beauty configuration in memory and mirrors it to the shared settings
 * store under a set of beauty.* keys. The singleton loads its starting value once, in its
 * constructor, and falls back to normal defaults unless the initialized flag is set. Update and
 * the VIP reseed path both swap the in-memory value under a lock, write every key outside the
 * lock, then raise Changed with the new value. If the new value equals the current one, both paths
 * return early. Only Update sets the initialized flag, so only a user change stops later VIP
 * reseeding.
 */
using System;

namespace Prisalin.Core.ViewModels
{
    /// <summary>
    /// BeautyStore — 美颜/美化配置的跨进程中继（共享设置库中转）。
    ///
    /// 借 <see cref="PrisalinServices.Settings"/> 持久化：Update() 写共享设置库 + 发“已更新”事件；
    /// 进程启动即读上次配置，重启后仍是上次配置，不回默认。
    /// </summary>
    public sealed class BeautyStore
    {
        private const string Tag = "[BeautyStore]";
        /// <summary>
        /// Only Update sets this flag to true. It decides both whether stored values are loaded at
        /// startup and whether the VIP reseed may run.
        /// </summary>
        private const string KeyInitialized = "beauty.initialized";
        private const string KeyEnabled = "beauty.enabled";
        private const string KeyStyle = "beauty.style";
        private const string KeyBeautyLevel = "beauty.beautyLevel";
        private const string KeyWhitenessLevel = "beauty.whitenessLevel";
        private const string KeyRuddyLevel = "beauty.ruddyLevel";
        private const string KeyFilter = "beauty.filter";
        // 进阶/专业项（Pro）：与上面各项同构跨进程中继。
        private const string KeyEngine = "beauty.engine";
        private const string KeyProEnlargeEye = "beauty.proEnlargeEye";
        private const string KeyProThinFace = "beauty.proThinFace";
        private const string KeyProVFace = "beauty.proVFace";
        private const string KeyProThinNose = "beauty.proThinNose";
        private const string KeyProEyeLighten = "beauty.proEyeLighten";
        private const string KeyProToothWhiten = "beauty.proToothWhiten";

        /// <summary>
        /// Its constructor reads the settings store once; nothing in this class reads the store
        /// again afterwards.
        /// </summary>
        public static readonly BeautyStore Shared = new();

        /// <summary>
        /// Guards only _current; persisting and raising Changed happen outside it.
        /// </summary>
        private readonly object _gate = new();

        private BeautySettings _current;

        private BeautyStore()
        {
            _current = LoadOrDefault();
        }

        /// <summary>当前配置。</summary>
        public BeautySettings Current
        {
            get { lock (_gate) return _current; }
        }

        /// <summary>配置变了（进程内订阅）。</summary>
        public event Action<BeautySettings> Changed;

        /// <summary>写入新配置：持久化到共享设置库 + 通知所有订阅者。幂等（与当前值完全一致则不发事件、也不写）。</summary>
        public void Update(BeautySettings next)
        {
            lock (_gate)
            {
                // An equal value returns before writing or raising Changed, so repeating an
                // identical update has no effect.
                if (next.Equals(_current))
                {
                    return;
                }

                _current = next;
            }

            // 写共享设置库并标记为用户已调过
            Write(next, markInitialized: true);

            // Raised after the write, on the caller's thread; subscribers get the new value as the
            // argument.
            Changed?.Invoke(next);
        }

        /// <summary>
        /// 用户没亲手动过（<c>beauty.initialized</c> 未标记）时，按 VIP 状态把配置重置为 VIP/普通默认。
        /// 已 initialized 的用户视为手动调过，保留其选择。只在确实变化时写入并发 Changed。
        /// </summary>
        public void ReseedVipDefaultIfUntouched(bool isVip)
        {
            try
            {
                // Any call to Update has set this flag, so a user's own choice is never
                // overwritten here.
                if (PrisalinServices.Settings.GetBool(KeyInitialized, false))
                {
                    return;
                }

                var seeded = isVip ? BeautySettings.VipDefaults() : BeautySettings.NormalDefaults();
                lock (_gate)
                {
                    // Skips the write and the event when the chosen defaults already match the
                    // current value.
                    if (seeded.Equals(_current))
                    {
                        return;
                    }

                    _current = seeded;
                }

                // markInitialized=false：保持 initialized=false，让 VIP 异步确认后再切一次也能覆盖
                Write(seeded, markInitialized: false);
                Changed?.Invoke(seeded);
                Console.WriteLine($"{Tag} reseed vip={isVip} -> {seeded}");
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the caller is unaffected.
                Console.WriteLine($"{Tag} reseed error: {ex}");
            }
        }

        /// <summary>从共享设置库读上次配置；没有则用普通默认值。</summary>
        private static BeautySettings LoadOrDefault()
        {
            try
            {
                var s = PrisalinServices.Settings;
                // Without the flag, stored keys are ignored even if present, such as values
                // written by a reseed, and normal defaults are returned instead.
                if (s.GetBool(KeyInitialized, false))
                {
                    // Each key falls back to its own default when missing, and stored longs are
                    // narrowed to int.
                    return new BeautySettings(
                        enabled: s.GetBool(KeyEnabled, true),
                        style: (int)s.GetLong(KeyStyle, BeautySettings.StyleNatural),
                        beautyLevel: (int)s.GetLong(KeyBeautyLevel, 3),
                        whitenessLevel: (int)s.GetLong(KeyWhitenessLevel, 3),
                        ruddyLevel: (int)s.GetLong(KeyRuddyLevel, 1),
                        filter: (int)s.GetLong(KeyFilter, BeautySettings.FilterNone),
                        engine: (int)s.GetLong(KeyEngine, BeautySettings.EngineLite),
                        enlargeEye: (int)s.GetLong(KeyProEnlargeEye, 0),
                        thinFace: (int)s.GetLong(KeyProThinFace, 0),
                        vFace: (int)s.GetLong(KeyProVFace, 0),
                        thinNose: (int)s.GetLong(KeyProThinNose, 0),
                        eyeLighten: (int)s.GetLong(KeyProEyeLighten, 0),
                        toothWhiten: (int)s.GetLong(KeyProToothWhiten, 0));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{Tag} load error: {ex}");
            }

            // Reached when the flag is unset or when reading threw.
            return BeautySettings.NormalDefaults();
        }

        private void Write(BeautySettings v, bool markInitialized)
        {
            try
            {
                var s = PrisalinServices.Settings;
                s.SetBool(KeyEnabled, v.Enabled);
                s.SetLong(KeyStyle, v.Style);
                s.SetLong(KeyBeautyLevel, v.BeautyLevel);
                s.SetLong(KeyWhitenessLevel, v.WhitenessLevel);
                s.SetLong(KeyRuddyLevel, v.RuddyLevel);
                s.SetLong(KeyFilter, v.Filter);
                s.SetLong(KeyEngine, v.Engine);
                s.SetLong(KeyProEnlargeEye, v.EnlargeEye);
                s.SetLong(KeyProThinFace, v.ThinFace);
                s.SetLong(KeyProVFace, v.VFace);
                s.SetLong(KeyProThinNose, v.ThinNose);
                s.SetLong(KeyProEyeLighten, v.EyeLighten);
                s.SetLong(KeyProToothWhiten, v.ToothWhiten);
                // Written last, so the flag becomes true only after every value key has been set.
                if (markInitialized)
                {
                    s.SetBool(KeyInitialized, true);
                }
            }
            catch (Exception ex)
            {
                // A failed write is only logged; the in-memory value has already changed and the
                // caller still raises Changed.
                Console.WriteLine($"{Tag} write error: {ex}");
            }
        }
    }
}
