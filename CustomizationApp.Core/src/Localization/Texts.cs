/*
 * Holds every user-visible string as a static lookup from key to an array of texts, one per
 * language, built once at type initialization by merging three topic tables. The language comes
 * from a per-async-flow binding set by Use, or otherwise from a process-wide value that starts as
 * Dutch. Get uses the position of that language in Languages.Supported to pick the matching slot
 * of a row. T adds culture-aware string.Format on top, so most callers go through T and use Get
 * only when they need a specific language. Use returns a disposable that must be disposed to undo
 * its binding, and nested bindings unwind in reverse.
 */
using System.Globalization;

namespace CustomizationApp.Core.Localization;

/// <summary>
/// Alle zichtbare tekst van de app: een woordenboek van sleutel naar een
/// vertaling per ondersteunde taal, in de volgorde van
/// <see cref="Languages.Supported"/>. <see cref="Language"/> bepaalt welke
/// vertaling terugkomt; met <see cref="Use"/> kan een taak een eigen taal
/// binden die de globale waarde tijdelijk vervangt.
/// </summary>
public static class Texts
{
    /// <summary>
    /// Process-wide fallback language, read whenever no scoped binding exists. It starts as "nl"
    /// without passing through Languages.Normalize, while later writes only come through the
    /// setter, which normalizes them. Because the field is volatile, a write on one thread is seen
    /// by the next read on any thread without locking. The setter does a single reference
    /// assignment, so a reader sees either the old code or the new one.
    /// </summary>
    private static volatile string _language = "nl";

    /// <summary>
    /// Per-async-flow override set by Use, with null meaning no binding. An AsyncLocal value flows
    /// into tasks and awaits that start after it is set. A change made inside an awaited async
    /// method does not flow back to its caller, so a binding made there disappears for the caller
    /// once that method returns.
    /// </summary>
    private static readonly AsyncLocal<string?> Scoped = new();

    /// <summary>
    /// De taal in gebruik: de taal die door <see cref="Use"/> aan de lopende
    /// context is gebonden, en anders de globale taal. Schrijven zet de
    /// globale taal; een onbekende of ontbrekende code wordt Engels.
    /// </summary>
    public static string Language
    {
        // The scoped binding always wins, and the global value is ignored while a Use scope is
        // active, even if another thread changes it. Example: with the global value "nl", Language
        // reads "de" inside using (Texts.Use("de")) and reads "nl" again after disposal.
        get => Scoped.Value ?? _language;
        // The pattern { Length: > 0 } matches only a non-null, non-empty string, so a null or
        // empty Normalize result becomes "en". The setter never touches Scoped. Assigning inside
        // an active Use scope therefore changes the global value, but Language keeps returning the
        // scoped one until that scope ends.
        set => _language = Languages.Normalize(value) is { Length: > 0 } language
            ? language
            : "en";
    }

    /// <summary>
    /// Bindt één taal aan de lopende, asynchrone context, tot de Dispose van
    /// wat terugkomt. Bij het afsluiten komt de vorige gebonden taal terug.
    ///
    /// Een onbekende of ontbrekende code wordt Engels, dezelfde val als de
    /// setter.
    /// </summary>
    public static IDisposable Use(string language)
    {
        // Captures the binding in effect before this call, which may come from an outer Use or be
        // null. Keeping it in the closure below is what lets nested scopes unwind. Example:
        // Use("de") then Use("fr") gives "fr"; disposing the inner scope restores "de"; disposing
        // the outer one restores null, so Language falls back to the global value.
        var previous = Scoped.Value;
        // Same fallback as the setter: a null or empty normalized code binds "en" rather than
        // keeping the previous binding, so an open scope always has a definite language.
        Scoped.Value = Languages.Normalize(language) is { Length: > 0 } supported
            ? supported
            : "en";
        // Disposing the returned object writes the captured value back. Without disposal, the
        // binding stays for the rest of this async flow and for anything started from it. Dispose
        // sets the value in whatever context calls it, so the intended state comes back when
        // disposal happens in the flow that called Use, as a using statement does. Disposing twice
        // writes the same previous value again.
        return new Restore(() => Scoped.Value = previous);
    }

    /// <summary>
    /// Minimal IDisposable around one undo action, captured through the primary constructor
    /// parameter. It keeps no disposed flag, so every Dispose call runs the action again.
    /// </summary>
    private sealed class Restore(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }

    /// <summary>
    /// De taal in gebruik als cultuur: voor datums en getallen.
    /// </summary>
    public static CultureInfo Culture => CultureInfo.GetCultureInfo(Language);

    /// <summary>
    /// Alle bekende sleutels.
    /// </summary>
    public static IEnumerable<string> Keys => Table.Keys;

    /// <summary>
    /// De vertaling van <paramref name="key"/> in <paramref name="language"/>.
    /// Een onbekende sleutel komt zelf terug; een onbekende taal geeft de
    /// eerste vertaling.
    /// </summary>
    public static string Get(string key, string language)
    {
        // An unknown key comes back unchanged instead of throwing, so a missing entry shows its
        // key in the interface; for example, Get("no.such", "en") returns "no.such". The table
        // uses the default ordinal, case-sensitive comparer, so casing must match exactly. A null
        // key makes TryGetValue throw ArgumentNullException.
        if (!Table.TryGetValue(key, out var translations))
        {
            return key;
        }

        // The slot is the position of the language in Languages.Supported, found with
        // Array.IndexOf and the default ordinal, case-sensitive string equality. Get does not
        // normalize its argument, so a code spelled differently from its entry in Supported is
        // treated as unknown. T avoids this by passing Language, which only ever holds the default
        // "nl", "en" or a normalized code.
        var index = Array.IndexOf(Languages.Supported, language);
        // Two cases fall back to the first text. One is a language missing from Supported, where
        // IndexOf gives -1. The other is a row shorter than Supported: a row of four texts asked
        // for index 4 returns its first text instead of reading past its end.
        if (index < 0 || index >= translations.Length)
        {
            // In the rows shown, the first text is the Dutch wording. A row with no texts would
            // make this index throw, so every row needs at least one entry.
            return translations[0];
        }

        // Example: if "en" is at position 1 of Supported, Get("tray.exit", "en") returns "Exit".
        return translations[index];
    }

    /// <summary>
    /// De vertaling van <paramref name="key"/> in de taal in gebruik, met de
    /// argumenten ingevuld volgens <see cref="Culture"/>.
    /// </summary>
    public static string T(string key, params object[] args)
    {
        // Goes through Language, so a binding from Use applies here. Thanks to Get's fallbacks,
        // the lookup never fails on an unknown key or language; it yields the key or the first
        // text.
        var text = Get(key, Language);
        // Without arguments the text comes back as is, so its braces stay literal and placeholders
        // such as {0} show unfilled. With arguments, Culture fills the placeholders, so
        // T("temp.warn", "CPU", 87.6) under "nl" gives "CPU-temperatuur 88 °C", because format 0
        // rounds 87.6 to 88. A placeholder index beyond the supplied arguments makes string.Format
        // throw FormatException, and extra arguments are ignored. Culture uses
        // CultureInfo.GetCultureInfo, which throws for a name it does not recognize, so every code
        // Language can hold must be a valid culture name.
        return args.Length != 0 ? string.Format(Culture, text, args) : text;
    }

    /// <summary>
    /// Built once by the type initializer. Static initializers run in textual order, but Build
    /// reads no other static field, so its position after _language and Scoped does not matter. If
    /// Build throws, for instance on a duplicate key, type initialization fails and every later use
    /// of Texts throws TypeInitializationException. Through its type, the field offers only lookups
    /// and key enumeration.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> Table = Build();

    /// <summary>
    /// Het woordenboek, samengesteld uit de delen per onderwerp.
    /// </summary>
    private static Dictionary<string, string[]> Build()
    {
        // A new dictionary with the default ordinal, case-sensitive comparer. The three part
        // dictionaries are only read here and then dropped.
        var combined = new Dictionary<string, string[]>();
        // Parts merge in the order General, Diagnosis, Settings. The split only organizes the
        // source; once merged, a key behaves the same whichever part defines it.
        foreach (var part in new Dictionary<string, string[]>[] { General(), Diagnosis(), Settings() })
        {
            foreach (var (key, translations) in part)
            {
                // Add is used instead of the indexer, so a key defined in two parts throws
                // ArgumentException during type initialization rather than one translation
                // silently replacing the other. A new key therefore needs a name that is unused in
                // all three parts.
                combined.Add(key, translations);
            }
        }

        // Once merged, every key from the three parts appears exactly once, because a duplicate
        // would have thrown above.
        return combined;
    }

    /// <summary>
    /// Texts for update messages, the tray menu, a display start failure and the activity log.
    /// Build calls this once, and rows list their texts in Dutch, English, German and French order.
    /// Placeholders use string.Format syntax and are filled only when T gets arguments.
    /// "update.activity.available" takes one value as {0}, while "temp.warn" takes a name as {0}
    /// and a number as {1:0}, rounded to a whole number. Rows without placeholders are meant to be
    /// requested without arguments.
    /// </summary>
    private static Dictionary<string, string[]> General() => new()
    {
        // Updates.
        ["update.err.badSignature"] = ["Update geweigerd: de handtekening klopt niet. Deze update komt niet van de maker.", "Update rejected: the signature is invalid. This update does not come from the developer.", "Update abgelehnt: Die Signatur ist ungültig. Dieses Update stammt nicht vom Entwickler.", "Mise à jour refusée : la signature est invalide. Cette mise à jour ne provient pas du développeur."],
        ["update.err.invalid"] = ["Bij de updatebron staat geen geldige latest.json.", "The update source has no valid latest.json.", "Die Update-Quelle enthält keine gültige latest.json.", "La source de mise à jour ne contient pas de latest.json valide."],
        ["update.err.unreachable"] = ["De updateserver is niet bereikbaar. Controleer je internetverbinding.", "The update server can't be reached. Check your internet connection.", "Der Update-Server ist nicht erreichbar. Prüfe deine Internetverbindung.", "Le serveur de mise à jour est injoignable. Vérifiez votre connexion Internet."],
        ["update.activity.available"] = ["Update beschikbaar: PC Hub {0}", "Update available: PC Hub {0}", "Update verfügbar: PC Hub {0}", "Mise à jour disponible : PC Hub {0}"],
        ["update.activity.installing"] = ["PC Hub wordt bijgewerkt naar {0}", "Updating PC Hub to {0}", "PC Hub wird auf {0} aktualisiert", "Mise à jour de PC Hub vers {0}"],
        ["update.notify.title"] = ["Update beschikbaar", "Update available", "Update verfügbar", "Mise à jour disponible"],
        ["update.notify.text"] = ["PC Hub {0} staat klaar. Open PC Hub → App om bij te werken.", "PC Hub {0} is ready. Open PC Hub → App to update.", "PC Hub {0} ist bereit. Öffne PC Hub → App, um zu aktualisieren.", "PC Hub {0} est prêt. Ouvrez PC Hub → App pour mettre à jour."],

        // Tray en venster.
        ["tray.open"] = ["Openen", "Open", "Öffnen", "Ouvrir"],
        ["tray.exit"] = ["Afsluiten", "Exit", "Beenden", "Quitter"],
        ["webview.failed"] = ["De weergave (WebView2) kon niet starten. Zie het logbestand.", "The display (WebView2) could not start. See the log file.", "Die Anzeige (WebView2) konnte nicht starten. Siehe Protokolldatei.", "L'affichage (WebView2) n'a pas pu démarrer. Consultez le fichier journal."],

        // Activiteitslog.
        ["app.started"] = ["App gestart", "App started", "App gestartet", "Application démarrée"],
        ["app.notAdmin"] = ["Niet als administrator gestart: sommige sensoren ontbreken", "Not started as administrator: some sensors are missing", "Nicht als Administrator gestartet: einige Sensoren fehlen", "Non lancé en administrateur : certains capteurs manquent"],
        ["process.stopped"] = ["Proces {0} gestopt", "Process {0} stopped", "Prozess {0} beendet", "Processus {0} arrêté"],
        ["process.cannotStop"] = ["Dit proces kan niet gestopt worden.", "This process can't be stopped.", "Dieser Prozess kann nicht beendet werden.", "Ce processus ne peut pas être arrêté."],
        ["snapshot.saved"] = ["Momentopname opgeslagen", "Snapshot saved", "Momentaufnahme gespeichert", "Instantané enregistré"],
        ["autostart.failed"] = ["Starten met Windows kon niet worden ingesteld.", "Start with Windows could not be set.", "Mit Windows starten konnte nicht eingestellt werden.", "Le démarrage avec Windows n'a pas pu être configuré."],
        ["settings.saved"] = ["Instellingen opgeslagen", "Settings saved", "Einstellungen gespeichert", "Paramètres enregistrés"],
        ["temp.warn"] = ["{0}-temperatuur {1:0} °C", "{0} temperature {1:0} °C", "{0}-Temperatur {1:0} °C", "Température {0} {1:0} °C"],
    };

    /// <summary>
    /// Texts around a diagnostic measurement: findings, summary labels, comparisons, status, chart
    /// legends and a printable report. Limits written into the wording, such as 85 % or 15 seconds,
    /// are plain text that this class never computes or checks; limits given as placeholders, like
    /// {0:0}, are rounded at call time. "rule.caveat" and "report.nearMarker" begin with a space
    /// and "rule.conclusion.near" with a comma, so they read right only when appended. Singular and
    /// plural are separate keys, and the caller picks one. The summaryHead and detailsHead rows
    /// hold raw HTML header cells.
    /// </summary>
    private static Dictionary<string, string[]> Diagnosis() => new()
    {
        // Bevindingen.
        ["rule.noFindings"] = ["In deze meting is geen duidelijke aanwijzing gevonden.", "No clear indication was found in this measurement.", "In dieser Messung wurde kein klarer Hinweis gefunden.", "Aucun indice clair n'a été trouvé dans cette mesure."],
        ["rule.caveat"] = [" Een hoge waarde bewijst geen oorzaak.", " A high value does not prove a cause.", " Ein hoher Wert beweist keine Ursache.", " Une valeur élevée ne prouve pas une cause."],
        ["rule.expected"] = ["Verwacht door de belastingstest: {0}", "Expected from the load test: {0}", "Erwartet durch den Belastungstest: {0}", "Attendu à cause du test de charge : {0}"],
        ["rule.cpuHigh.title"] = ["Processor lang zwaar belast", "Processor heavily loaded for a long time", "Prozessor lange stark ausgelastet", "Processeur longtemps très chargé"],
        ["rule.cpuHigh.text"] = ["De processor was minstens 15 seconden aaneengesloten ≥ 85 % belast.", "The processor was ≥ 85 % loaded for at least 15 seconds in a row.", "Der Prozessor war mindestens 15 Sekunden am Stück zu ≥ 85 % ausgelastet.", "Le processeur a été chargé à ≥ 85 % pendant au moins 15 secondes d'affilée."],
        ["rule.cpuSingleCore.title"] = ["Eén processorkern zit vol", "One processor core is maxed out", "Ein Prozessorkern ist voll ausgelastet", "Un cœur du processeur est saturé"],
        ["rule.cpuSingleCore.text"] = ["Eén kern was ≥ 95 % belast terwijl de processor als geheel onder 60 % bleef. Een programma gebruikt mogelijk maar één kern.", "One core was ≥ 95 % loaded while the processor as a whole stayed below 60 %. A program may be using only one core.", "Ein Kern war zu ≥ 95 % ausgelastet, während der Prozessor insgesamt unter 60 % blieb. Ein Programm nutzt möglicherweise nur einen Kern.", "Un cœur était chargé à ≥ 95 % alors que le processeur dans son ensemble restait sous 60 %. Un programme n'utilise peut-être qu'un seul cœur."],
        ["rule.cpuHot.title"] = ["Processor heet", "Processor hot", "Prozessor heiß", "Processeur chaud"],
        ["rule.cpuHot.text"] = ["De processortemperatuur was minstens 15 seconden ≥ {0:0} °C.", "The processor temperature was ≥ {0:0} °C for at least 15 seconds.", "Die Prozessortemperatur lag mindestens 15 Sekunden bei ≥ {0:0} °C.", "La température du processeur a été ≥ {0:0} °C pendant au moins 15 secondes."],
        ["rule.cpuThrottle.title"] = ["Processor klokt mogelijk terug door hitte", "Processor may be throttling due to heat", "Prozessor taktet möglicherweise wegen Hitze herunter", "Le processeur réduit peut-être sa fréquence à cause de la chaleur"],
        ["rule.cpuThrottle.text"] = ["De processor was heet (≥ {0:0} °C) terwijl de kloksnelheid onder 85 % van het hoogste niveau in deze meting zakte.", "The processor was hot (≥ {0:0} °C) while its clock speed dropped below 85 % of the highest level in this measurement.", "Der Prozessor war heiß (≥ {0:0} °C), während der Takt unter 85 % des höchsten Werts dieser Messung fiel.", "Le processeur était chaud (≥ {0:0} °C) alors que sa fréquence descendait sous 85 % du niveau le plus élevé de cette mesure."],
        ["rule.gpuBound.title"] = ["GPU volledig belast ({0})", "GPU fully loaded ({0})", "GPU voll ausgelastet ({0})", "GPU entièrement chargé ({0})"],
        ["rule.gpuBound.text"] = ["De GPU was minstens 15 seconden ≥ 95 % belast: de grafische kaart is dan de beperkende factor.", "The GPU was ≥ 95 % loaded for at least 15 seconds: the graphics card is then the limiting factor.", "Die GPU war mindestens 15 Sekunden zu ≥ 95 % ausgelastet: die Grafikkarte ist dann der begrenzende Faktor.", "Le GPU a été chargé à ≥ 95 % pendant au moins 15 secondes : la carte graphique est alors le facteur limitant."],
        ["rule.gpuHot.title"] = ["GPU heet ({0})", "GPU hot ({0})", "GPU heiß ({0})", "GPU chaud ({0})"],
        ["rule.gpuHot.text"] = ["De GPU-temperatuur was ≥ {0:0} °C of de hotspot ≥ 100 °C, minstens 15 seconden.", "The GPU temperature was ≥ {0:0} °C or the hotspot ≥ 100 °C, for at least 15 seconds.", "Die GPU-Temperatur lag bei ≥ {0:0} °C oder der Hotspot bei ≥ 100 °C, mindestens 15 Sekunden.", "La température du GPU était ≥ {0:0} °C ou le point chaud ≥ 100 °C, pendant au moins 15 secondes."],
        ["rule.vramFull.title"] = ["Videogeheugen vol ({0})", "Video memory full ({0})", "Grafikspeicher voll ({0})", "Mémoire vidéo pleine ({0})"],
        ["rule.vramFull.text"] = ["Het videogeheugen was minstens 10 seconden ≥ 95 % gevuld.", "Video memory was ≥ 95 % full for at least 10 seconds.", "Der Grafikspeicher war mindestens 10 Sekunden zu ≥ 95 % belegt.", "La mémoire vidéo a été remplie à ≥ 95 % pendant au moins 10 secondes."],
        ["rule.ramHigh.title"] = ["Werkgeheugen bijna vol", "Memory almost full", "Arbeitsspeicher fast voll", "Mémoire presque pleine"],
        ["rule.ramHigh.text"] = ["Het werkgeheugen was minstens 15 seconden ≥ 90 % gebruikt.", "Memory was ≥ 90 % used for at least 15 seconds.", "Der Arbeitsspeicher war mindestens 15 Sekunden zu ≥ 90 % belegt.", "La mémoire a été utilisée à ≥ 90 % pendant au moins 15 secondes."],
        ["rule.pagefile.title"] = ["Wisselbestand zwaar gebruikt", "Page file heavily used", "Auslagerungsdatei stark genutzt", "Fichier d'échange très utilisé"],
        ["rule.pagefile.text"] = ["Het wisselbestand was ≥ 50 % gebruikt terwijl het werkgeheugen ≥ 85 % vol zat.", "The page file was ≥ 50 % used while memory was ≥ 85 % full.", "Die Auslagerungsdatei war zu ≥ 50 % belegt, während der Arbeitsspeicher zu ≥ 85 % voll war.", "Le fichier d'échange était utilisé à ≥ 50 % alors que la mémoire était pleine à ≥ 85 %."],
        ["rule.diskBusy.title"] = ["Schijf lang bezig ({0})", "Disk busy for a long time ({0})", "Laufwerk lange beschäftigt ({0})", "Disque longtemps occupé ({0})"],
        ["rule.diskBusy.text"] = ["De schijf was minstens 15 seconden ≥ 90 % actief.", "The disk was ≥ 90 % active for at least 15 seconds.", "Das Laufwerk war mindestens 15 Sekunden zu ≥ 90 % aktiv.", "Le disque a été actif à ≥ 90 % pendant au moins 15 secondes."],
        ["rule.diskHot.title"] = ["Schijf heet ({0})", "Disk hot ({0})", "Laufwerk heiß ({0})", "Disque chaud ({0})"],
        ["rule.diskHot.text"] = ["De schijftemperatuur was minstens 15 seconden ≥ 70 °C.", "The disk temperature was ≥ 70 °C for at least 15 seconds.", "Die Laufwerkstemperatur lag mindestens 15 Sekunden bei ≥ 70 °C.", "La température du disque a été ≥ 70 °C pendant au moins 15 secondes."],
        ["rule.pingSpike.title"] = ["Ping schiet omhoog", "Ping spikes", "Ping steigt stark an", "Le ping s'envole"],
        ["rule.pingSpike.text"] = ["De ping was minstens 10 seconden ≥ {0:0} ms (de mediaan in deze meting was {1:0} ms).", "The ping was ≥ {0:0} ms for at least 10 seconds (the median in this measurement was {1:0} ms).", "Der Ping lag mindestens 10 Sekunden bei ≥ {0:0} ms (der Median dieser Messung war {1:0} ms).", "Le ping a été ≥ {0:0} ms pendant au moins 10 secondes (la médiane de cette mesure était de {1:0} ms)."],
        ["rule.packetLoss.title"] = ["Pakketverlies", "Packet loss", "Paketverlust", "Perte de paquets"],
        ["rule.packetLoss.text"] = ["Minstens 10 seconden gingen 2 of meer van de laatste 10 pings verloren.", "For at least 10 seconds, 2 or more of the last 10 pings were lost.", "Mindestens 10 Sekunden lang gingen 2 oder mehr der letzten 10 Pings verloren.", "Pendant au moins 10 secondes, 2 pings ou plus sur les 10 derniers ont été perdus."],

        // Doelproces.
        ["rule.processHog.title"] = ["{0} vraagt veel processorkracht", "{0} uses a lot of processor power", "{0} beansprucht viel Prozessorleistung", "{0} consomme beaucoup de puissance processeur"],
        ["rule.processHog.text"] = ["{0} gebruikte minstens 15 seconden ≥ 50 % van de processor.", "{0} used ≥ 50 % of the processor for at least 15 seconds.", "{0} nutzte mindestens 15 Sekunden ≥ 50 % des Prozessors.", "{0} a utilisé ≥ 50 % du processeur pendant au moins 15 secondes."],
        ["rule.targetCore.title"] = ["{0} gebruikt een volle processorkern", "{0} uses a full processor core", "{0} nutzt einen vollen Prozessorkern", "{0} utilise un cœur complet du processeur"],
        ["rule.targetCore.text"] = ["{0} gebruikte minstens 15 seconden ongeveer één volledige kern. Programma's die maar één kern benutten, kunnen haperen terwijl de processor als geheel rustig lijkt.", "{0} used about one full core for at least 15 seconds. Programs that use only one core can stutter while the processor as a whole looks calm.", "{0} nutzte mindestens 15 Sekunden etwa einen ganzen Kern. Programme, die nur einen Kern nutzen, können ruckeln, während der Prozessor insgesamt ruhig wirkt.", "{0} a utilisé environ un cœur complet pendant au moins 15 secondes. Les programmes qui n'utilisent qu'un cœur peuvent saccader alors que le processeur semble calme."],
        ["rule.targetGone.title"] = ["{0} is gestopt", "{0} stopped", "{0} wurde beendet", "{0} s'est arrêté"],
        ["rule.targetGone.text"] = ["Proces gestopt op {0}. Daarna is het gebruik van dit programma onbekend.", "Process stopped at {0}. After that, this program's usage is unknown.", "Prozess bei {0} beendet. Danach ist die Nutzung dieses Programms unbekannt.", "Processus arrêté à {0}. Ensuite, l'utilisation de ce programme est inconnue."],

        // Markeringen.
        ["rule.marker.title"] = ["Markering {0} op {1}", "Marker {0} at {1}", "Markierung {0} bei {1}", "Repère {0} à {1}"],
        ["rule.marker.text"] = ["Rond dit moment zagen de metingen niets bijzonders.", "Around this moment the measurements showed nothing unusual.", "Um diesen Zeitpunkt zeigten die Messwerte nichts Auffälliges.", "Autour de ce moment, les mesures n'ont rien montré de particulier."],

        // Conclusie.
        ["rule.conclusion.one"] = ["1 aanwijzing gevonden", "1 indication found", "1 Hinweis gefunden", "1 indice trouvé"],
        ["rule.conclusion.many"] = ["{0} aanwijzingen gevonden", "{0} indications found", "{0} Hinweise gefunden", "{0} indices trouvés"],
        ["rule.conclusion.near"] = [", waarvan {0} tijdens je markeringen", ", {0} of them during your markers", ", davon {0} während deiner Markierungen", ", dont {0} pendant vos repères"],

        // Samenvatting.
        ["sum.group.ram"] = ["Geheugen", "Memory", "Arbeitsspeicher", "Mémoire"],
        ["sum.group.disk"] = ["Opslag · {0}", "Storage · {0}", "Speicher · {0}", "Stockage · {0}"],
        ["sum.group.net"] = ["Netwerk", "Network", "Netzwerk", "Réseau"],
        ["sum.group.stress"] = ["Belastingstest", "Load test", "Belastungstest", "Test de charge"],
        ["sum.label.load"] = ["Gebruik", "Usage", "Auslastung", "Utilisation"],
        ["sum.label.temp"] = ["Temperatuur", "Temperature", "Temperatur", "Température"],
        ["sum.label.clock"] = ["Kloksnelheid", "Clock speed", "Taktfrequenz", "Fréquence"],
        ["sum.label.power"] = ["Vermogen", "Power", "Leistung", "Puissance"],
        ["sum.label.hotspot"] = ["Hotspot", "Hotspot", "Hotspot", "Point chaud"],
        ["sum.label.vram"] = ["Videogeheugen", "Video memory", "Grafikspeicher", "Mémoire vidéo"],
        ["sum.label.used"] = ["Gebruikt", "Used", "Belegt", "Utilisée"],
        ["sum.label.pagefile"] = ["Wisselbestand", "Page file", "Auslagerungsdatei", "Fichier d'échange"],
        ["sum.label.activity"] = ["Activiteit", "Activity", "Aktivität", "Activité"],
        ["sum.label.read"] = ["Lezen", "Read", "Lesen", "Lecture"],
        ["sum.label.write"] = ["Schrijven", "Write", "Schreiben", "Écriture"],
        ["sum.label.ping"] = ["Ping", "Ping", "Ping", "Ping"],
        ["sum.label.pingP95"] = ["Ping (p95)", "Ping (p95)", "Ping (p95)", "Ping (p95)"],
        ["sum.label.jitter"] = ["Jitter", "Jitter", "Jitter", "Gigue"],
        ["sum.label.loss"] = ["Pakketverlies", "Packet loss", "Paketverlust", "Perte de paquets"],
        ["sum.label.down"] = ["Download", "Download", "Download", "Téléchargement"],
        ["sum.label.up"] = ["Upload", "Upload", "Upload", "Envoi"],
        ["sum.stress.score"] = ["Rekenscore", "Compute score", "Rechenleistung", "Score de calcul"],
        ["sum.stress.temp"] = ["CPU-temperatuur onder belasting", "CPU temperature under load", "CPU-Temperatur unter Last", "Température CPU sous charge"],
        ["sum.stress.clock"] = ["Kloksnelheid onder belasting", "Clock speed under load", "Taktfrequenz unter Last", "Fréquence sous charge"],
        ["sum.stress.power"] = ["Vermogen onder belasting", "Power under load", "Leistung unter Last", "Puissance sous charge"],
        ["sum.stress.throttle"] = ["Tijd met terugklokken", "Time throttling", "Zeit mit Heruntertakten", "Temps de bridage"],

        // Vergelijking.
        ["cmp.peak"] = ["{0} (piek)", "{0} (peak)", "{0} (Spitze)", "{0} (pic)"],
        ["cmp.sustained"] = ["{0} (aanhoudend, deel van de tijd)", "{0} (sustained, share of time)", "{0} (anhaltend, Anteil der Zeit)", "{0} (soutenu, part du temps)"],
        ["cmp.onlyIn"] = ["{0} ({1}) is alleen in meting {2} gemeten.", "{0} ({1}) was only measured in measurement {2}.", "{0} ({1}) wurde nur in Messung {2} gemessen.", "{0} ({1}) n'a été mesuré que dans la mesure {2}."],
        ["cmp.otherLoad"] = ["Andere belasting: A {0}, B {1}. Scores en temperaturen zijn dan niet vergelijkbaar.", "Different load: A {0}, B {1}. Scores and temperatures are then not comparable.", "Andere Last: A {0}, B {1}. Werte und Temperaturen sind dann nicht vergleichbar.", "Charge différente : A {0}, B {1}. Les scores et températures ne sont alors pas comparables."],
        ["cmp.duration"] = ["De meetduur verschilt meer dan twee keer ({0:0} s tegenover {1:0} s).", "The measuring time differs by more than a factor of two ({0:0} s versus {1:0} s).", "Die Messdauer unterscheidet sich um mehr als das Doppelte ({0:0} s gegenüber {1:0} s).", "La durée de mesure diffère de plus du double ({0:0} s contre {1:0} s)."],
        ["cmp.admin"] = ["Eén meting draaide als administrator en de andere niet; sommige sensoren verschillen daardoor.", "One measurement ran as administrator and the other did not; some sensors differ because of that.", "Eine Messung lief als Administrator, die andere nicht; dadurch unterscheiden sich einige Sensoren.", "Une mesure a été lancée en administrateur et l'autre non ; certains capteurs diffèrent donc."],
        ["cmp.powerPlan"] = ["Ander energieplan: A {0}, B {1}.", "Different power plan: A {0}, B {1}.", "Anderer Energiesparplan: A {0}, B {1}.", "Mode d'alimentation différent : A {0}, B {1}."],
        ["cmp.fewValid"] = ["Meting {0} heeft minder dan 80 % geldige meetpunten.", "Measurement {0} has fewer than 80 % valid samples.", "Messung {0} hat weniger als 80 % gültige Messpunkte.", "La mesure {0} a moins de 80 % de points valides."],
        ["cmp.fixed"] = ["Verschillende programma's, meetduur en omstandigheden beïnvloeden de vergelijking. Een verschil bewijst geen effect van een aanpassing.", "Different programs, measuring times and conditions affect the comparison. A difference does not prove the effect of a change.", "Unterschiedliche Programme, Messdauern und Bedingungen beeinflussen den Vergleich. Ein Unterschied beweist keine Wirkung einer Änderung.", "Des programmes, durées et conditions différents influencent la comparaison. Une différence ne prouve pas l'effet d'un changement."],

        // Belasting en status van een meting.
        ["load.none"] = ["geen belasting", "no load", "keine Last", "sans charge"],
        ["load.cpuFull"] = ["CPU volledig", "CPU full", "CPU voll", "CPU complet"],
        ["load.cpuHalf"] = ["CPU half", "CPU half", "CPU halb", "CPU moitié"],
        ["status.completed"] = ["Afgerond", "Completed", "Abgeschlossen", "Terminée"],
        ["status.stoppedEarly"] = ["Vroegtijdig gestopt", "Stopped early", "Vorzeitig beendet", "Arrêtée prématurément"],
        ["status.interrupted"] = ["Onderbroken", "Interrupted", "Unterbrochen", "Interrompue"],
        ["status.stressAborted"] = ["Belastingstest afgebroken", "Load test aborted", "Belastungstest abgebrochen", "Test de charge interrompu"],

        // Grafieken en legenda's.
        ["av.cpuLoad"] = ["CPU-gebruik", "CPU usage", "CPU-Auslastung", "Utilisation CPU"],
        ["av.cpuTemp"] = ["CPU-temperatuur", "CPU temperature", "CPU-Temperatur", "Température CPU"],
        ["av.cpuClock"] = ["CPU-klok", "CPU clock", "CPU-Takt", "Fréquence CPU"],
        ["av.gpuTemp"] = ["GPU-temperatuur", "GPU temperature", "GPU-Temperatur", "Température GPU"],
        ["av.memory"] = ["Geheugen", "Memory", "Arbeitsspeicher", "Mémoire"],
        ["av.disk"] = ["Schijf · {0}", "Disk · {0}", "Laufwerk · {0}", "Disque · {0}"],
        ["av.network"] = ["Netwerk", "Network", "Netzwerk", "Réseau"],
        ["av.target"] = ["Doelproces", "Target process", "Zielprozess", "Processus ciblé"],

        // Details onder een meting.
        ["details.line"] = ["{0}; {1}; {2}; CPU {3}; geheugen {4}; schijf {5} beschikbaar", "{0}; {1}; {2}; CPU {3}; memory {4}; disk {5} available", "{0}; {1}; {2}; CPU {3}; Arbeitsspeicher {4}; Laufwerk {5} verfügbar", "{0} ; {1} ; {2} ; CPU {3} ; mémoire {4} ; disque {5} disponibles"],
        ["details.samples1"] = ["{0} meetpunt", "{0} sample", "{0} Messpunkt", "{0} point de mesure"],
        ["details.samplesN"] = ["{0} meetpunten", "{0} samples", "{0} Messpunkte", "{0} points de mesure"],
        ["details.gaps1"] = ["{0} onderbreking", "{0} gap", "{0} Unterbrechung", "{0} interruption"],
        ["details.gapsN"] = ["{0} onderbrekingen", "{0} gaps", "{0} Unterbrechungen", "{0} interruptions"],

        // Het afdrukvoorbeeld.
        ["report.title"] = ["PC Hub – diagnose", "PC Hub – diagnostics", "PC Hub – Diagnose", "PC Hub – diagnostic"],
        ["report.duration"] = ["{0} van {1} · {2} markeringen", "{0} of {1} · {2} markers", "{0} von {1} · {2} Markierungen", "{0} sur {1} · {2} repères"],
        ["report.planned"] = ["{0} s gepland", "{0} s planned", "{0} s geplant", "{0} s prévues"],
        ["report.manual"] = ["handmatig", "manual", "manuell", "manuel"],
        ["report.findings"] = ["Bevindingen", "Findings", "Befunde", "Constats"],
        ["report.noFindings"] = ["Geen bevindingen.", "No findings.", "Keine Befunde.", "Aucun constat."],
        ["report.nearMarker"] = [" (bij markering)", " (near marker)", " (bei Markierung)", " (près d'un repère)"],
        ["report.stress"] = ["Belastingstest", "Load test", "Belastungstest", "Test de charge"],
        ["report.stressLine"] = ["Rekenscore {0} · CPU max {1} · klok {2} · vermogen {3} · terugklokken {4}", "Compute score {0} · CPU max {1} · clock {2} · power {3} · throttling {4}", "Rechenleistung {0} · CPU max {1} · Takt {2} · Leistung {3} · Heruntertakten {4}", "Score de calcul {0} · CPU max {1} · fréquence {2} · puissance {3} · bridage {4}"],
        ["report.summary"] = ["Samenvatting", "Summary", "Zusammenfassung", "Résumé"],
        ["report.summaryHead"] = ["<th>Groep</th><th>Metriek</th><th>Gemiddeld</th><th>Piek</th><th>Aanhoudend</th>", "<th>Group</th><th>Metric</th><th>Average</th><th>Peak</th><th>Sustained</th>", "<th>Gruppe</th><th>Messgröße</th><th>Durchschnitt</th><th>Spitze</th><th>Anhaltend</th>", "<th>Groupe</th><th>Métrique</th><th>Moyenne</th><th>Pic</th><th>Soutenu</th>"],
        ["report.details"] = ["Details over deze meting", "Details about this measurement", "Details zu dieser Messung", "Détails de cette mesure"],
        ["report.detailsHead"] = ["<th>Gegeven</th><th>Beschikbaar</th>", "<th>Data</th><th>Available</th>", "<th>Wert</th><th>Verfügbar</th>", "<th>Donnée</th><th>Disponible</th>"],
        ["report.env"] = ["Administrator: {0} · PawnIO: {1} · energieplan: {2} · {3}", "Administrator: {0} · PawnIO: {1} · power plan: {2} · {3}", "Administrator: {0} · PawnIO: {1} · Energiesparplan: {2} · {3}", "Administrateur : {0} · PawnIO : {1} · mode d'alimentation : {2} · {3}"],
        ["report.yes"] = ["ja", "yes", "ja", "oui"],
        ["report.no"] = ["nee", "no", "nein", "non"],
        ["report.battery"] = ["op batterij", "on battery", "Akkubetrieb", "sur batterie"],
        ["report.mains"] = ["netstroom", "mains power", "Netzstrom", "secteur"],
        ["report.markers"] = ["Markeringen", "Markers", "Markierungen", "Repères"],
        ["report.footer"] = ["Een hoge waarde bewijst geen oorzaak. Gemaakt met PC Hub.", "A high value does not prove a cause. Made with PC Hub.", "Ein hoher Wert beweist keine Ursache. Erstellt mit PC Hub.", "Une valeur élevée ne prouve pas une cause. Créé avec PC Hub."],
    };

    /// <summary>
    /// Texts for running a diagnosis and for changing system settings such as power plan, display,
    /// sound, microphone and mouse. Values like "code {0}" are formatted with the current culture.
    /// An integer with no format spec uses the general format, which has no group separators, so
    /// 1920 in "sys.done.display" prints as "1920" in every language. On and off wording comes as
    /// separate keys, for example "sys.done.hdrOn" and "sys.done.hdrOff", so the caller picks a key
    /// rather than passing a state.
    /// </summary>
    private static Dictionary<string, string[]> Settings() => new()
    {
        // Diagnose.
        ["diag.alreadyRunning"] = ["Er loopt al een meting.", "A measurement is already running.", "Es läuft bereits eine Messung.", "Une mesure est déjà en cours."],
        ["diag.chooseProgram"] = ["Kies het programma dat traag reageert.", "Choose the program that is slow.", "Wähle das Programm, das langsam reagiert.", "Choisissez le programme qui est lent."],
        ["diag.defaultName"] = ["Diagnose {0}", "Diagnosis {0}", "Diagnose {0}", "Diagnostic {0}"],
        ["diag.started"] = ["Diagnose gestart: {0}", "Diagnosis started: {0}", "Diagnose gestartet: {0}", "Diagnostic lancé : {0}"],
        ["diag.tooltip"] = ["PC Hub · meting loopt ({0})", "PC Hub · measuring ({0})", "PC Hub · Messung läuft ({0})", "PC Hub · mesure en cours ({0})"],
        ["diag.markerSet"] = ["Markering gezet", "Marker set", "Markierung gesetzt", "Repère ajouté"],
        ["diag.markerText"] = ["Markering {0} op {1}", "Marker {0} at {1}", "Markierung {0} bei {1}", "Repère {0} à {1}"],
        ["diag.stressAbort"] = ["Belastingstest afgebroken bij {0:0} °C (grens {1:0} °C).", "Load test aborted at {0:0} °C (limit {1:0} °C).", "Belastungstest bei {0:0} °C abgebrochen (Grenze {1:0} °C).", "Test de charge interrompu à {0:0} °C (limite {1:0} °C)."],
        ["diag.cancelled"] = ["Diagnose geannuleerd", "Diagnosis cancelled", "Diagnose abgebrochen", "Diagnostic annulé"],
        ["diag.finished"] = ["Diagnose afgerond: {0}", "Diagnosis finished: {0}", "Diagnose abgeschlossen: {0}", "Diagnostic terminé : {0}"],
        ["diag.doneTitle"] = ["Diagnose klaar", "Diagnosis ready", "Diagnose fertig", "Diagnostic prêt"],
        ["diag.saveFailed"] = ["De meting kon niet worden opgeslagen. Zie het logbestand.", "The measurement could not be saved. See the log file.", "Die Messung konnte nicht gespeichert werden. Siehe Protokolldatei.", "La mesure n'a pas pu être enregistrée. Consultez le fichier journal."],
        ["diag.recovered"] = ["Onderbroken diagnose hersteld: {0}", "Interrupted diagnosis recovered: {0}", "Unterbrochene Diagnose wiederhergestellt: {0}", "Diagnostic interrompu récupéré : {0}"],
        ["diag.gone"] = ["Deze meting bestaat niet meer.", "This measurement no longer exists.", "Diese Messung existiert nicht mehr.", "Cette mesure n'existe plus."],
        ["diag.oneGone"] = ["Een van de metingen bestaat niet meer.", "One of the measurements no longer exists.", "Eine der Messungen existiert nicht mehr.", "L'une des mesures n'existe plus."],

        // Systeeminstellingen.
        ["sys.readFailed"] = ["{0} kon niet worden uitgelezen.", "{0} could not be read.", "{0} konnte nicht gelesen werden.", "{0} n'a pas pu être lu."],
        ["sys.part.power"] = ["Energieplannen", "Power plans", "Energiesparpläne", "Modes d'alimentation"],
        ["sys.part.display"] = ["Beeld", "Display", "Anzeige", "Affichage"],
        ["sys.part.sound"] = ["Geluid", "Sound", "Sound", "Son"],
        ["sys.part.mics"] = ["Microfoons", "Microphones", "Mikrofone", "Microphones"],
        ["sys.part.windows"] = ["Windows-instellingen", "Windows settings", "Windows-Einstellungen", "Paramètres Windows"],
        ["sys.done.powerPlan"] = ["Energieplan: {0}", "Power plan: {0}", "Energiesparplan: {0}", "Mode d'alimentation : {0}"],
        ["sys.done.ultimate"] = ["Energieplan Ultimate Performance toegevoegd", "Ultimate Performance power plan added", "Energiesparplan Ultimative Leistung hinzugefügt", "Mode d'alimentation Performances ultimes ajouté"],
        ["sys.done.display"] = ["Beeld: {0}×{1} @ {2} Hz (nog niet bevestigd)", "Display: {0}×{1} @ {2} Hz (not confirmed yet)", "Anzeige: {0}×{1} @ {2} Hz (noch nicht bestätigt)", "Affichage : {0}×{1} @ {2} Hz (pas encore confirmé)"],
        ["sys.done.hdrOn"] = ["HDR aan", "HDR on", "HDR an", "HDR activé"],
        ["sys.done.hdrOff"] = ["HDR uit", "HDR off", "HDR aus", "HDR désactivé"],
        ["sys.done.mic"] = ["Microfoon: {0}", "Microphone: {0}", "Mikrofon: {0}", "Microphone : {0}"],
        ["sys.done.sound"] = ["Geluid via {0}", "Sound through {0}", "Sound über {0}", "Son via {0}"],
        ["sys.otherDevice"] = ["ander apparaat", "another device", "anderes Gerät", "un autre périphérique"],
        ["sys.done.micMuted"] = ["Microfoon gedempt", "Microphone muted", "Mikrofon stummgeschaltet", "Microphone coupé"],
        ["sys.done.micUnmuted"] = ["Microfoon niet meer gedempt", "Microphone unmuted", "Mikrofon nicht mehr stumm", "Microphone réactivé"],
        ["sys.done.soundMuted"] = ["Geluid gedempt", "Sound muted", "Sound stummgeschaltet", "Son coupé"],
        ["sys.done.soundUnmuted"] = ["Geluid niet meer gedempt", "Sound unmuted", "Sound nicht mehr stumm", "Son rétabli"],
        ["sys.done.gameModeOn"] = ["Game Mode aan", "Game Mode on", "Spielmodus an", "Mode Jeu activé"],
        ["sys.done.gameModeOff"] = ["Game Mode uit", "Game Mode off", "Spielmodus aus", "Mode Jeu désactivé"],
        ["sys.done.mouseOn"] = ["Muisversnelling aan", "Mouse acceleration on", "Mausbeschleunigung an", "Accélération de la souris activée"],
        ["sys.done.mouseOff"] = ["Muisversnelling uit", "Mouse acceleration off", "Mausbeschleunigung aus", "Accélération de la souris désactivée"],
        ["sys.applyFailed"] = ["Deze instelling kon niet worden aangepast.", "This setting could not be changed.", "Diese Einstellung konnte nicht geändert werden.", "Ce paramètre n'a pas pu être modifié."],
        ["sys.keepFailed"] = ["De weergave is actief, maar kon niet worden opgeslagen; na een herstart komt de vorige terug.", "The display setting is active but could not be saved; after a restart the previous one returns.", "Die Anzeige ist aktiv, konnte aber nicht gespeichert werden; nach einem Neustart kehrt die vorherige zurück.", "L'affichage est actif mais n'a pas pu être enregistré ; après un redémarrage, le précédent revient."],
        ["sys.kept"] = ["Nieuwe weergave behouden", "New display setting kept", "Neue Anzeige beibehalten", "Nouvel affichage conservé"],
        ["sys.reverted"] = ["Beeld teruggezet naar {0}×{1} @ {2} Hz", "Display reverted to {0}×{1} @ {2} Hz", "Anzeige zurückgesetzt auf {0}×{1} @ {2} Hz", "Affichage rétabli à {0}×{1} @ {2} Hz"],
        ["sys.revertFailedActivity"] = ["Beeld terugzetten mislukt; na een herstart komt de opgeslagen weergave terug.", "Reverting the display failed; after a restart the saved setting returns.", "Zurücksetzen der Anzeige fehlgeschlagen; nach einem Neustart kehrt die gespeicherte zurück.", "Le rétablissement de l'affichage a échoué ; après un redémarrage, le réglage enregistré revient."],
        ["sys.revertFailed"] = ["Het beeld kon niet worden teruggezet. Een herstart zet de opgeslagen weergave terug.", "The display could not be reverted. A restart restores the saved setting.", "Die Anzeige konnte nicht zurückgesetzt werden. Ein Neustart stellt die gespeicherte wieder her.", "L'affichage n'a pas pu être rétabli. Un redémarrage restaure le réglage enregistré."],
        ["sys.noScreen"] = ["Scherm niet gevonden.", "Display not found.", "Bildschirm nicht gefunden.", "Écran introuvable."],
        ["sys.needsRestart"] = ["Deze weergave vraagt een herstart van Windows en is niet toegepast.", "This display setting requires a Windows restart and was not applied.", "Diese Anzeige erfordert einen Neustart von Windows und wurde nicht angewendet.", "Cet affichage nécessite un redémarrage de Windows et n'a pas été appliqué."],
        ["sys.refused"] = ["Windows weigerde deze weergave (code {0}).", "Windows refused this display setting (code {0}).", "Windows hat diese Anzeige abgelehnt (Code {0}).", "Windows a refusé cet affichage (code {0})."],
        ["sys.hdrOnFailed"] = ["HDR kon niet worden aangezet (code {0}).", "HDR could not be turned on (code {0}).", "HDR konnte nicht eingeschaltet werden (Code {0}).", "Le HDR n'a pas pu être activé (code {0})."],
        ["sys.hdrOffFailed"] = ["HDR kon niet worden uitgezet (code {0}).", "HDR could not be turned off (code {0}).", "HDR konnte nicht ausgeschaltet werden (Code {0}).", "Le HDR n'a pas pu être désactivé (code {0})."],
        ["sys.mouseFailed"] = ["Muisversnelling kon niet worden aangepast.", "Mouse acceleration could not be changed.", "Mausbeschleunigung konnte nicht geändert werden.", "L'accélération de la souris n'a pas pu être modifiée."],
        ["sys.deviceGone"] = ["Dit apparaat is niet meer aangesloten.", "This device is no longer connected.", "Dieses Gerät ist nicht mehr angeschlossen.", "Ce périphérique n'est plus connecté."],
    };
}
