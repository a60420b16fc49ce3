/*
 * Gives the Bride monster its localised name and game messages. The language comes from the config
 * entry, or from the game's selected locale when that entry is "Auto". Code resolves and
 * normalises that language to one of the shipped codes and caches it for a second. Pick and M read
 * the tables with that code and fall back to English. Tick runs often but works at most every
 * quarter second, copying the localised name onto each live monster's EnemyParent. Bind must run
 * first for the config entry to count; until then Code treats the setting as "Auto".
 */
using System;
using System.Collections.Generic;

namespace Mariee
{
    // The ONE table for this monster's visible text: its in-world name and its game
    // messages. Every shipped language in one file. The monster follows the game's
    // live language (or the configured one), and falls back to English for any string a language lacks.
    internal static class Lang
    {
        // The languages the mod can localise into. Order is the config list order.
        internal static readonly string[] Codes = { "en", "fr", "de", "es", "es-419", "it", "pt", "pt-BR", "ru", "uk", "pl", "tr", "ja", "ko", "zh-Hans", "zh-Hant", "ar", "da", "fi", "sv", "th" };

        /// <summary>
        /// Stays null until Bind runs; Code then acts as if the value were "Auto", so the game's
        /// locale decides.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<string> Cfg; // "Auto" | "en" | "fr" | ...

        /// <summary>
        /// code caches the last resolved language and codeAt is the unscaled time it was resolved.
        /// The -99 start makes the first read of Code resolve at once, even when the clock reads
        /// zero. nextTick is the earliest unscaled time Tick may do work again.
        /// </summary>
        private static string code = "en"; private static float codeAt = -99f; private static float nextTick;

        // One row per language: the name shown when the monster's grabbed.
        internal static readonly Dictionary<string, string> NameTable = new Dictionary<string, string>
        {
            { "en", "Bride" },  { "fr", "Mariée" },      { "de", "Braut" },        { "es", "Novia" },
            { "es-419", "Novia" }, { "it", "Sposa" },    { "pt", "Noiva" },        { "pt-BR", "Noiva" },
            
            { "ru", "Невеста" }, { "uk", "Наречена" },   { "pl", "Panna Młoda" },  { "tr", "Gelin" },
            { "ja", "花嫁" },    { "ko", "신부" },        { "zh-Hans", "新娘" },   { "zh-Hant", "新娘" },
            
            { "ar", "العروس" }, { "da", "Brud" },        { "fi", "Morsian" },      { "sv", "Brud" },
            { "th", "เจ้าสาว" },
        };

        // One table per message. "en" is required; anything else is optional.
        //
        // Messages with placeholders are zero-based "{0}".
        internal const bool HasMessages = true;

        /// <summary>
        /// The outer key is a message id passed to M, such as "victim" or "freed", and the inner
        /// key is a language code. Pick reads the inner table with the current Code.
        /// </summary>
        internal static readonly Dictionary<string, Dictionary<string, string>> Messages = new Dictionary<string, Dictionary<string, string>>
        {            
            {
                "victim", new Dictionary<string, string> {
                    { "en", "The Bride is walking you down the aisle... get rescued before the kiss!" }, { "fr", "La Mariée te mène à l'autel... fais-toi sauver avant le baiser !" }, { "de", "Die Braut führt dich zum Altar... lass dich vor dem Kuss retten!" }, { "es", "La Novia te lleva al altar... ¡que te rescaten antes del beso!" }, { "es-419", "La Novia te lleva al altar... ¡que te rescaten antes del beso!" }, { "it", "La Sposa ti accompagna all'altare... fatti salvare prima del bacio!" }, { "pt", "A Noiva leva-te ao altar... sê salvo antes do beijo!" }, { "pt-BR", "A Noiva está te levando ao altar... seja salvo antes do beijo!" },
                    { "ru", "Невеста ведёт тебя к алтарю... пусть тебя спасут до поцелуя!" }, { "uk", "Наречена веде тебе до вівтаря... нехай тебе врятують до поцілунку!" }, { "pl", "Panna Młoda prowadzi cię do ołtarza... daj się uratować przed pocałunkiem!" }, { "tr", "Gelin seni sunağa götürüyor... öpücükten önce kurtarıl!" }, { "ja", "花嫁がお前を祭壇へ導く…キスの前に助けてもらえ！" }, { "ko", "신부가 너를 제단으로 이끌고 있다... 키스 전에 구출되어야 해!" }, { "zh-Hans", "新娘正牵着你走向祭坛……在亲吻之前获救！" }, { "zh-Hant", "新娘正牽著你走向祭壇……在親吻之前獲救！" },
                    { "ar", "العروس تقودك إلى المذبح... ليُنقذك رفاقك قبل القبلة!" }, { "da", "Bruden fører dig op ad kirkegulvet... bliv reddet før kysset!" }, { "fi", "Morsian taluttaa sinut alttarille... pelastu ennen suudelmaa!" }, { "sv", "Bruden leder dig mot altaret... bli räddad före kyssen!" }, { "th", "เจ้าสาวกำลังพาคุณเดินไปที่แท่นพิธี... ให้เพื่อนช่วยก่อนจุมพิต!" },
                }},              
            {
                "others", new Dictionary<string, string> {
                    { "en", "The Bride is walking {0} down the aisle! Follow the organ." }, { "fr", "La Mariée mène {0} à l'autel ! Suivez l'orgue." }, { "de", "Die Braut führt {0} zum Altar! Folgt der Orgel." }, { "es", "¡La Novia lleva a {0} al altar! Seguid el órgano." }, { "es-419", "¡La Novia lleva a {0} al altar! Sigan el órgano." }, { "it", "La Sposa accompagna {0} all'altare! Seguite l'organo." }, { "pt", "A Noiva leva {0} ao altar! Sigam o órgão." }, { "pt-BR", "A Noiva está levando {0} ao altar! Sigam o órgão." },
                    { "ru", "Невеста ведёт {0} к алтарю! Идите на звук органа." }, { "uk", "Наречена веде {0} до вівтаря! Йдіть на звук органа." }, { "pl", "Panna Młoda prowadzi {0} do ołtarza! Idźcie za dźwiękiem organów." }, { "tr", "Gelin {0} adlı oyuncuyu sunağa götürüyor! Orgun sesini takip edin." }, { "ja", "花嫁が{0}を祭壇へ導いている！オルガンの音をたどれ。" }, { "ko", "신부가 {0}을(를) 제단으로 이끌고 있다! 오르간 소리를 따라가." }, { "zh-Hans", "新娘正牵着{0}走向祭坛！循着管风琴声去找。" }, { "zh-Hant", "新娘正牽著{0}走向祭壇！循著管風琴聲去找。" },
                    { "ar", "العروس تقود {0} إلى المذبح! اتبعوا صوت الأرغن." }, { "da", "Bruden fører {0} op ad kirkegulvet! Følg orglet." }, { "fi", "Morsian taluttaa pelaajan {0} alttarille! Seuratkaa urkujen ääntä." }, { "sv", "Bruden leder {0} mot altaret! Följ orgeln." }, { "th", "เจ้าสาวกำลังพา {0} ไปที่แท่นพิธี! ตามเสียงออร์แกนไป" },
                }},
            {
                "chosen", new Dictionary<string, string> {
                    { "en", "You touched the bouquet... the Bride is coming for you. [{0}] to throw it" }, { "fr", "Tu as touché le bouquet... la Mariée vient pour toi. [{0}] pour le lancer" }, { "de", "Du hast den Brautstrauß berührt... die Braut kommt dich holen. [{0}] zum Werfen" }, { "es", "Has tocado el ramo... la Novia viene a por ti. [{0}] para lanzarlo" }, { "es-419", "Tocaste el ramo... la Novia viene por ti. [{0}] para lanzarlo" }, { "it", "Hai toccato il bouquet... la Sposa viene a prenderti. [{0}] per lanciarlo" }, { "pt", "Tocaste no ramo... a Noiva vem buscar-te. [{0}] para o atirar" }, { "pt-BR", "Você tocou no buquê... a Noiva está vindo atrás de você. [{0}] para jogá-lo" },
                    { "ru", "Ты коснулся букета... Невеста идёт за тобой. [{0}] — бросить" }, { "uk", "Ти торкнувся букета... Наречена йде по тебе. [{0}] — кинути" }, { "pl", "Dotknąłeś bukietu... Panna Młoda idzie po ciebie. [{0}] aby rzucić" }, { "tr", "Bukete dokundun... Gelin senin için geliyor. Atmak için [{0}]" }, { "ja", "ブーケに触れてしまった…花嫁が来る。[{0}]で投げる" }, { "ko", "부케를 만졌다... 신부가 너를 노린다. [{0}] 키로 던지기" }, { "zh-Hans", "你碰了捧花……新娘要来找你了。按 [{0}] 扔出去" }, { "zh-Hant", "你碰了捧花……新娘要來找你了。按 [{0}] 丟出去" },
                    { "ar", "لمست الباقة... العروس قادمة إليك. [{0}] لرميها" }, { "da", "Du rørte buketten... Bruden kommer efter dig. [{0}] for at kaste den" }, { "fi", "Kosketit kimppua... Morsian tulee hakemaan sinua. [{0}] heittää sen" }, { "sv", "Du rörde buketten... Bruden kommer efter dig. [{0}] för att kasta den" }, { "th", "คุณแตะช่อดอกไม้แล้ว... เจ้าสาวกำลังมาหาคุณ กด [{0}] เพื่อโยน" },
                }},            
            {
                "remind", new Dictionary<string, string> {
                    { "en", "The Bride is after you... [{0}] throw the bouquet, or bring it to the truck" }, { "fr", "La Mariée te poursuit... [{0}] lancer le bouquet, ou ramène-le au camion" }, { "de", "Die Braut ist hinter dir her... [{0}] Strauß werfen oder zum Truck bringen" }, { "es", "La Novia te persigue... [{0}] lanza el ramo o llévalo al camión" }, { "es-419", "La Novia te persigue... [{0}] lanza el ramo o llévalo al camión" }, { "it", "La Sposa ti insegue... [{0}] lancia il bouquet o portalo al camion" }, { "pt", "A Noiva persegue-te... [{0}] atira o ramo ou leva-o para o camião" }, { "pt-BR", "A Noiva está atrás de você... [{0}] jogue o buquê ou leve-o ao caminhão" },
                    { "ru", "Невеста преследует тебя... [{0}] — бросить букет, или отнеси его в грузовик" }, { "uk", "Наречена переслідує тебе... [{0}] — кинути букет, або віднеси його у вантажівку" }, { "pl", "Panna Młoda cię ściga... [{0}] rzuć bukiet albo zanieś go do ciężarówki" }, { "tr", "Gelin peşinde... buketi atmak için [{0}], ya da kamyona götür" }, { "ja", "花嫁に追われている…[{0}]でブーケを投げるか、トラックへ運べ" }, { "ko", "신부가 쫓아온다... [{0}] 키로 부케를 던지거나 트럭으로 가져가" }, { "zh-Hans", "新娘在追你……按 [{0}] 扔出捧花，或把它带回卡车" }, { "zh-Hant", "新娘在追你……按 [{0}] 丟出捧花，或把它帶回卡車" },
                    { "ar", "العروس تطاردك... [{0}] لرمي الباقة، أو خذها إلى الشاحنة" }, { "da", "Bruden jager dig... [{0}] kast buketten, eller bring den til lastbilen" }, { "fi", "Morsian jahtaa sinua... [{0}] heitä kimppu tai vie se kuorma-autoon" }, { "sv", "Bruden jagar dig... [{0}] kasta buketten, eller ta den till lastbilen" }, { "th", "เจ้าสาวไล่ตามคุณ... กด [{0}] เพื่อโยนช่อดอกไม้ หรือนำไปที่รถบรรทุก" },
                }},                        
            {
                "purify", new Dictionary<string, string> {
                    { "en", "The bouquet is safe: the Bride fades away..." }, { "fr", "Le bouquet est à l'abri : la Mariée s'évanouit..." }, { "de", "Der Strauß ist in Sicherheit: die Braut verblasst..." }, { "es", "El ramo está a salvo: la Novia se desvanece..." }, { "es-419", "El ramo está a salvo: la Novia se desvanece..." }, { "it", "Il bouquet è al sicuro: la Sposa svanisce..." }, { "pt", "O ramo está a salvo: a Noiva desvanece-se..." }, { "pt-BR", "O buquê está seguro: a Noiva desaparece..." },
                    { "ru", "Букет в безопасности: Невеста исчезает..." }, { "uk", "Букет у безпеці: Наречена зникає..." }, { "pl", "Bukiet jest bezpieczny: Panna Młoda znika..." }, { "tr", "Buket güvende: Gelin kayboluyor..." }, { "ja", "ブーケは安全だ：花嫁は消えていく…" }, { "ko", "부케가 안전하다: 신부가 사라진다..." }, { "zh-Hans", "捧花安全了：新娘渐渐消失……" }, { "zh-Hant", "捧花安全了：新娘漸漸消失……" },
                    { "ar", "الباقة في أمان: العروس تتلاشى..." }, { "da", "Buketten er i sikkerhed: Bruden forsvinder..." }, { "fi", "Kimppu on turvassa: Morsian haihtuu..." }, { "sv", "Buketten är i säkerhet: Bruden bleknar bort..." }, { "th", "ช่อดอกไม้ปลอดภัยแล้ว: เจ้าสาวกำลังจางหายไป..." },
                }},
            {
                "freed", new Dictionary<string, string> {
                    { "en", "{0} is free!" }, { "fr", "{0} est libéré !" }, { "de", "{0} ist frei!" }, { "es", "¡{0} está libre!" }, { "es-419", "¡{0} está libre!" }, { "it", "{0} è libero!" }, { "pt", "{0} está livre!" }, { "pt-BR", "{0} está livre!" },
                    { "ru", "{0} свободен!" }, { "uk", "{0} вільний!" }, { "pl", "{0} jest wolny!" }, { "tr", "{0} serbest!" }, { "ja", "{0}は解放された！" }, { "ko", "{0} 풀려났다!" }, { "zh-Hans", "{0} 获救了！" }, { "zh-Hant", "{0} 獲救了！" },
                    { "ar", "{0} حر!" }, { "da", "{0} er fri!" }, { "fi", "{0} on vapaa!" }, { "sv", "{0} är fri!" }, { "th", "{0} เป็นอิสระแล้ว!" },
                }},
            {
                "marry", new Dictionary<string, string> {
                    { "en", "The Bride married {0}! They vanish for a while." }, { "fr", "La Mariée a épousé {0} ! Ils disparaissent pour un moment." }, { "de", "Die Braut hat {0} geheiratet! Beide verschwinden für eine Weile." }, { "es", "¡La Novia se ha casado con {0}! Desaparecen durante un rato." }, { "es-419", "¡La Novia se casó con {0}! Desaparecen por un rato." }, { "it", "La Sposa ha sposato {0}! Spariscono per un po'." }, { "pt", "A Noiva casou com {0}! Desaparecem durante algum tempo." }, { "pt-BR", "A Noiva se casou com {0}! Eles somem por um tempo." },
                    { "ru", "Невеста вышла замуж за {0}! Они ненадолго исчезают." }, { "uk", "Наречена вийшла заміж за {0}! Вони ненадовго зникають." }, { "pl", "Panna Młoda poślubiła {0}! Znikają na jakiś czas." }, { "tr", "Gelin {0} ile evlendi! Bir süreliğine ortadan kayboluyorlar." }, { "ja", "花嫁が{0}と結婚した！しばらく姿を消す。" }, { "ko", "신부가 {0}와(과) 결혼했다! 잠시 동안 사라진다." }, { "zh-Hans", "新娘和{0}结婚了！它们暂时消失了。" }, { "zh-Hant", "新娘和{0}結婚了！它們暫時消失了。" },
                    { "ar", "تزوجت العروس {0}! سيختفيان لبعض الوقت." }, { "da", "Bruden har giftet sig med {0}! De forsvinder et stykke tid." }, { "fi", "Morsian meni naimisiin: {0}! He katoavat hetkeksi." }, { "sv", "Bruden gifte sig med {0}! De försvinner en stund." }, { "th", "เจ้าสาวแต่งงานกับ {0}! พวกเขาหายไปชั่วขณะ" },
                }},
        };

        /// <summary>
        /// Registers the language setting, which offers "Auto" plus each entry of Codes: 22
        /// choices, in that order. It must run before Code can see a configured language.
        /// </summary>
        internal static void Bind(BepInEx.Configuration.ConfigFile config)
        {
            // "Auto" goes first so it heads the choice list ahead of the real codes.
            var list = new List<string> { "Auto" }; list.AddRange(Codes);
            // Stored under section "Language", key "Language", default "Auto". AcceptableValueList
            // limits the entry to the listed strings.
            Cfg = config.Bind("Language", "Language", "Auto", new BepInEx.Configuration.ConfigDescription(
                "Language of this monster's in-game texts (its name when grabbed, its messages). "
                + "Auto = the game's language (English if the game's language is not one of these).",
                new BepInEx.Configuration.AcceptableValueList<string>(list.ToArray())));
        }

        // Keeps the monster's on-grab name in the chosen language.
        internal static void Tick()
        {
            // Unscaled time keeps the quarter-second throttle running even when the game's time
            // scale is changed or paused. Example: a call at 10.1 sets nextTick to 10.35, so calls
            // before then return at once.
            if (UnityEngine.Time.unscaledTime < nextTick) return; nextTick = UnityEngine.Time.unscaledTime + 0.25f;
            // Any exception in the loop is swallowed, so a bad monster entry only skips this
            // tick's renaming.
            try
            {
                // Read once per tick, so every monster gets the same string and Code's cache is
                // consulted only once.
                string name = Name;
                // MarieeAI.All is walked directly, and entries may be destroyed objects, which the
                // next check skips.
                foreach (var a in MarieeAI.All)
                {
                    // Unity's bool conversion is false for destroyed objects as well as null, so
                    // dead entries are skipped rather than dereferenced.
                    if (!a) continue;
                    // Passing true includes inactive parents, so a monster that is currently
                    // disabled still gets its name set.
                    var p = a.GetComponentInParent<EnemyParent>(true);
                    // Writing only on a mismatch leaves the field alone on the many ticks where
                    // the language hasn't changed.
                    if (p && p.enemyName != name) p.enemyName = name;   // no name RPC: it only shows locally
                }
            }
            catch (Exception) { }
        }

        // Configured or game language (Localization.SelectedLocale), normalised to a code we ship.
        internal static string Code
        {
            // Resolution runs at most once per second. A config or game language change therefore
            // shows up within about a second.
            get
            {
                // Within a second of the last resolve, the cached code is returned. Otherwise the
                // timestamp is refreshed before resolving.
                if (UnityEngine.Time.unscaledTime - codeAt < 1f) return code; codeAt = UnityEngine.Time.unscaledTime;
                // A null config entry, before Bind, is treated as "Auto".
                string c = Cfg != null ? Cfg.Value : "Auto";
                // An empty value or "Auto" in any letter case, with surrounding spaces allowed,
                // means following the game.
                if (string.IsNullOrEmpty(c) || c.Trim().Equals("Auto", StringComparison.OrdinalIgnoreCase))
                {
                    // Default used when the locale can't be read or is null.
                    c = "en";
                    // Reads the Unity Localization selected locale. An identifier like "fr-FR"
                    // becomes "fr" in Normalize. Any exception, such as localization not being
                    // ready, leaves "en".
                    try { var loc = UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale; if (loc != null) c = loc.Identifier.Code; } catch (Exception) { }
                }
                // A configured code also goes through Normalize. Every entry of Codes maps back to
                // itself, for example "pt-BR" becomes "pt-br" and then "pt-BR".
                return code = Normalize(c);
            }
        }

        // "zh-Hans-CN" | "zh" | "zh_CN" and the like -> one of our codes.
        internal static string Normalize(string c)
        {
            // Null becomes "en". Underscores become hyphens and case is dropped, so "zh_TW" turns
            // into "zh-tw" before the checks below.
            c = (c ?? "en").Trim().Replace('_', '-').ToLowerInvariant();
            // Traditional script is chosen when the code names "hant" or the regions tw, hk or mo.
            // Example: "zh-tw" gives "zh-Hant", while "zh", "zh-cn" and "zh-hans-cn" give
            // "zh-Hans".
            if (c.StartsWith("zh"))   // Chinese is picked by script, not region
                return (c.Contains("hant") || c.Contains("tw") || c.Contains("hk") || c.Contains("mo")) ? "zh-Hant" : "zh-Hans";
            // Only bare "es" and "es-es" map to Spain's "es". Any other Spanish code, such as
            // "es-mx" or "es-419", gives "es-419".
            if (c.StartsWith("es"))   // Mexican/Latin-American -> Latin American; Castilian -> Spain
                return c == "es" || c == "es-es" ? "es" : "es-419";
            // Only "pt-br" gives "pt-BR"; "pt", "pt-pt" and every other Portuguese code give "pt".
            if (c.StartsWith("pt"))   // Portuguese-Brazil -> Brazilian; any other -> Portuguese
                return c == "pt-br" ? "pt-BR" : "pt";
            // Other languages match on their first two letters, so "fr-ca" gives "fr" and "uk-ua"
            // gives "uk". A prefix not in Codes, such as "nl", or a one-letter code, falls back to
            // "en".
            var p = c.Length >= 2 ? c.Substring(0, 2) : c; return Array.IndexOf(Codes, p) >= 0 ? p : "en";
        }

        // Text for a code, falling back to English.
        internal static string Pick(Dictionary<string, string> t) => t.TryGetValue(Code, out var s) && !string.IsNullOrEmpty(s) ? s : t["en"];
        /// <summary>
        /// The grabbed-name shown by Tick. With Code "de" it yields "Braut"; a missing or empty row
        /// would yield "Bride".
        /// </summary>
        internal static string Name => Pick(NameTable);

        // Formatted message; falls back to the English text if formatting fails.
        internal static string M(string key, params object[] args)
        {
            // The localised text is formatted first. If that throws, for example because a
            // translation's placeholder is malformed or needs more args than given, the English
            // text is formatted instead. Example: M("freed", "Ann") gives "Ann est libéré !" under
            // "fr".
            try { return string.Format(Pick(Messages[key]), args); } catch (Exception) { return string.Format(Messages[key]["en"], args); }
        }
    }
}
