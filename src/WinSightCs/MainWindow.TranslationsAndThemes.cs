/*
 * Holds static data and a small control factory for the main window: a table of English interface
 * texts with their German versions, colour tables for a dark and a light theme, two small data
 * holders, and a ComboBox builder. The translation table looks up keys without regard to case,
 * while both theme tables match keys exactly, case included. The two theme tables share one set of
 * brush names, so either can be chosen for the same resources. The two holders carry the help text
 * for one command and one row of disk-life figures. The ComboBox builder gives each list it
 * creates its own handlers, so a single click or key opens it.
 */
using System.IO;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.Security.Principal;
using System.ComponentModel;
using Microsoft.Win32;

namespace At.Dorsazo.WinSight;

public partial class MainWindow : Window
{
    /// <summary>
    /// Maps whole English interface strings to German. The comparer is ordinal and ignores case, so
    /// a lookup of "HOME" finds the "Home" entry. The initializer uses indexer assignment, not Add,
    /// so keys that differ only in case do not throw; they fold into one entry, and the later
    /// assignment holds. For example, "Event Log" and "Event log" become one entry whose value is
    /// "Ereignisprotokoll". A key must match the full text, including trailing "..." and prefixes
    /// such as "[Busy]" or "Status: ". "Scanning" without its dots is not a key here. Entries such
    /// as "DNS" or "Adapter" map to the same text.
    /// </summary>
    private static readonly Dictionary<string, string> GermanMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Home"] = "Start",
        ["Performance Snapshot"] = "Performance-Snapshot",
        ["Startup, Storage & Network"] = "Autostart, Speicher & Netzwerk",
        ["Important Windows Services"] = "Wichtige Windows-Dienste",
        ["Startup Apps"] = "Autostart-Apps",
        ["Network Health"] = "Netzwerkzustand",
        ["Adapter"] = "Adapter",
        ["Gateway"] = "Gateway",
        ["DNS"] = "DNS",
        ["Link speed"] = "Verbindungsgeschwindigkeit",
        ["Core services look normal."] = "Die zentralen Dienste sehen normal aus.",
        ["No startup entries detected."] = "Keine Autostart-Einträge erkannt.",
        ["Physical disk health is unavailable."] = "Der Zustand der physischen Laufwerke ist nicht verfügbar.",
        ["Reliability - last 7 days"] = "Zuverlässigkeit - letzte 7 Tage",
        ["Event Log"] = "Ereignisprotokoll",
        ["Crash & Driver Analysis"] = "Crash- & Treiberanalyse",
        ["System Health"] = "Systemzustand",
        ["Performance"] = "Performance",
        ["Recent crashes"] = "Letzte Abstürze",
        ["Drivers"] = "Treiber",
        ["Event log"] = "Ereignisprotokoll",
        ["Latest Errors"] = "Letzte Fehler",
        ["Latest Warnings"] = "Letzte Warnungen",
        ["Latest Crashes"] = "Letzte Abstürze",
        ["Driver Issues"] = "Treiberprobleme",
        ["Copy details"] = "Details kopieren",
        ["Export report"] = "Bericht exportieren",
        ["Export diagnostic report"] = "Diagnosebericht exportieren",
        ["Open Repair"] = "Reparatur öffnen",
        ["Need to fix something?"] = "Möchtest du etwas beheben?",
        ["Open Repair for guided checks and fixes related to the issues you found here."] = "Öffne Reparatur für geführte Prüfungen und passende Korrekturen zu den hier gefundenen Problemen.",
        ["Snapshot"] = "Snapshot",
        ["Read-only"] = "Nur lesen",
        ["Data stays on this PC unless you export it."] = "Die Daten bleiben auf diesem PC, solange du sie nicht exportierst.",
        ["Size unavailable"] = "Größe nicht verfügbar",
        ["Scanning..."] = "Scan läuft...",
        ["No issues logged"] = "Keine Probleme protokolliert",
        ["No recent errors detected."] = "Keine aktuellen Fehler erkannt.",
        ["No recent warnings detected."] = "Keine aktuellen Warnungen erkannt.",
        ["No Device Manager driver problems detected."] = "Keine Treiberprobleme im Geräte-Manager erkannt.",
        ["Diagnostics are not available yet."] = "Diagnosedaten sind noch nicht verfügbar.",
        ["Run a refresh to collect a local diagnostic snapshot."] = "Aktualisieren, um einen lokalen Diagnose-Snapshot zu erstellen.",
        ["Reading local Windows performance counters, event history and device status."] = "Lokale Windows-Performancewerte, Ereignisverlauf und Gerätestatus werden gelesen.",
        ["Preparing diagnostics..."] = "Diagnose wird vorbereitet...",
        ["Reading performance..."] = "Performance wird gelesen...",
        ["Reading Windows event logs..."] = "Windows-Ereignisprotokolle werden gelesen...",
        ["Checking drivers..."] = "Treiber werden geprüft...",
        ["Reading startup apps..."] = "Autostart-Apps werden gelesen...",
        ["Checking storage health..."] = "Laufwerkszustand wird geprüft...",
        ["Checking network..."] = "Netzwerk wird geprüft...",
        ["Checking Windows services..."] = "Windows-Dienste werden geprüft...",
        ["Building reliability summary..."] = "Zuverlässigkeitsübersicht wird erstellt...",
        ["Finalizing diagnostics..."] = "Diagnose wird abgeschlossen...",
        ["Diagnostics complete"] = "Diagnose abgeschlossen",
        ["Scanning this PC locally. No changes are made."] = "Dieser PC wird lokal analysiert. Es werden keine Änderungen vorgenommen.",
        ["Local read-only analysis of performance, recent Windows errors and warnings, crashes, driver issues and reliability signals."] = "Lokale schreibgeschützte Analyse von Performance, aktuellen Windows-Fehlern und -Warnungen, Abstürzen, Treiberproblemen und Zuverlässigkeitssignalen.",
        ["Windows Info"] = "Windows-Infos",
        ["System Info"] = "System-Infos",
        ["Diagnostics"] = "Diagnose",
        ["Repair / Checks"] = "Reparatur / Prüfungen",
        ["Diagnose & Repair"] = "Diagnose & Reparatur",
        ["Save"] = "Speichern",
        ["Settings"] = "Einstellungen",
        ["Restart as Admin"] = "Als Admin neu starten",
        ["Reveal your system's secrets"] = "Enthülle die Geheimnisse deines Systems",
        ["Windows Product Information"] = "Windows-Produktinformationen",
        ["System Overview"] = "Systemübersicht",
        ["PC Health"] = "PC-Zustand",
        ["A quick health view of storage, updates, restart state, activation, critical Windows events and firewall status."] = "Eine schnelle Zustandsübersicht für Speicher, Updates, Neustartstatus, Aktivierung, kritische Windows-Ereignisse und Firewall-Status.",
        ["Run full diagnostic scan"] = "Kompletten Diagnose-Scan starten",
        ["The full scan is read-only and never runs repair actions automatically."] = "Der vollständige Scan ist schreibgeschützt und führt niemals automatisch Reparaturaktionen aus.",
        ["Diagnostic scan running..."] = "Diagnose-Scan läuft...",
        ["System info loading..."] = "Systeminformationen werden geladen...",
        ["Overall health looks good."] = "Der Gesamtzustand sieht gut aus.",
        ["Some items need attention."] = "Einige Punkte benötigen Aufmerksamkeit.",
        ["One or more items need action."] = "Mindestens ein Punkt benötigt eine Aktion.",
        ["Health status is still being determined."] = "Der Systemzustand wird noch ermittelt.",
        ["Pending restart"] = "Ausstehender Neustart",
        ["Critical events"] = "Kritische Ereignisse",
        ["Windows Firewall"] = "Windows-Firewall",
        ["Good"] = "Gut",
        ["Attention"] = "Achtung",
        ["Action needed"] = "Aktion erforderlich",
        ["Refresh"] = "Aktualisieren",
        ["Open details"] = "Details öffnen",
        ["Open"] = "Öffnen",
        ["Diagnostic scan result"] = "Ergebnis des Diagnose-Scans",
        ["passed"] = "bestanden",
        ["attention"] = "Hinweise",
        ["action needed"] = "Aktionen nötig",
        ["unknown"] = "unbekannt",
        ["Completed"] = "Abgeschlossen",
        ["Recommended next steps"] = "Empfohlene nächste Schritte",
        ["No immediate next steps are recommended."] = "Aktuell werden keine unmittelbaren nächsten Schritte empfohlen.",
        ["Loading Windows basics..."] = "Windows-Basisinformationen werden geladen...",
        ["Loading activation and licensing..."] = "Aktivierung und Lizenzierung werden geladen...",
        ["Loading hardware and storage..."] = "Hardware und Speicher werden geladen...",
        ["Loading Windows Update history..."] = "Windows-Updateverlauf wird geladen...",
        ["Checking pending restart..."] = "Ausstehenden Neustart prüfen...",
        ["Checking recent critical events..."] = "Kritische Ereignisse werden geprüft...",
        ["Checking Windows Firewall..."] = "Windows-Firewall wird geprüft...",
        ["Loading storage details..."] = "Speicherdetails werden geladen...",
        ["System information is up to date."] = "Systeminformationen sind aktuell.",
        ["Some system information could not be loaded."] = "Einige Systeminformationen konnten nicht geladen werden.",
        ["Refreshing storage..."] = "Speicher wird aktualisiert...",
        ["Refreshing Windows Update history..."] = "Windows-Updateverlauf wird aktualisiert...",
        ["Refreshing pending restart status..."] = "Neustartstatus wird aktualisiert...",
        ["Refreshing activation..."] = "Aktivierung wird aktualisiert...",
        ["Refreshing critical events..."] = "Kritische Ereignisse werden aktualisiert...",
        ["Refreshing Windows Firewall..."] = "Windows-Firewall wird aktualisiert...",
        ["System Drive"] = "Systemlaufwerk",
        ["Windows Build"] = "Windows-Build",
        ["Product & Licensing"] = "Produkt & Lizenzierung",
        ["A local snapshot of the most useful Windows health and hardware signals."] = "Eine lokale Übersicht der wichtigsten Windows-, Zustands- und Hardwaresignale.",
        ["System information is loading or unavailable."] = "Systeminformationen werden geladen oder sind nicht verfügbar.",
        ["Product Name"] = "Produktname",
        ["Product ID"] = "Produkt-ID",
        ["Installed Key"] = "Installierter Key",
        ["Installed Key (may be generic)"] = "Installierter Key (kann generisch sein)",
        ["Installed Key (masked, may be generic)"] = "Installierter Key (maskiert, kann generisch sein)",
        ["Build Version"] = "Build-Version",
        ["OEM Key (BIOS)"] = "OEM-Key (BIOS)",
        ["Activation"] = "Aktivierung",
        ["Storage"] = "Speicher",
        ["Current User"] = "Aktueller Benutzer",
        ["Edition ID"] = "Edition-ID",
        ["Install Date"] = "Installationsdatum",
        ["License Channel"] = "Lizenzkanal",
        ["Windows Directory"] = "Windows-Verzeichnis",
        ["System Root"] = "System-Root",
        ["OS Architecture"] = "OS-Architektur",
        ["Computer Name"] = "Computername",
        ["Device ID"] = "Geräte-ID",
        ["Version"] = "Version",
        ["ProductKey Channel"] = "ProductKey-Kanal",
        ["CPU"] = "CPU",
        ["Total RAM"] = "Gesamter RAM",
        ["Disk Space (C:)"] = "Festplattenspeicher (C:)",
        ["Graphics Card"] = "Grafikkarte",
        ["Battery Percentage"] = "Akkustand",
        ["Uptime"] = "Laufzeit",
        ["Graphics (all)"] = "Grafik (alle)",
        ["GPU Driver"] = "GPU-Treiber",
        ["Driver Date"] = "Treiberdatum",
        ["Disks"] = "Laufwerke",
        ["Motherboard"] = "Mainboard",
        ["Battery"] = "Akku",
        ["IP Address"] = "IP-Adresse",
        ["MAC Address"] = "MAC-Adresse",
        ["Last Windows Update"] = "Letztes Windows-Update",
        ["Run Checks"] = "Prüfungen ausführen",
        ["1. Diagnose (read-only)"] = "1. Diagnose (nur lesen)",
        ["2. Repair"] = "2. Reparatur",
        ["3. Advanced"] = "3. Erweitert",
        ["DISM CheckHealth"] = "DISM CheckHealth",
        ["DISM ScanHealth"] = "DISM ScanHealth",
        ["Disk Status"] = "Laufwerksstatus",
        ["Volume Health"] = "Volumestatus",
        ["Pending Reboot"] = "Ausstehender Neustart",
        ["Recent Critical Events"] = "Letzte kritische Ereignisse",
        ["SFC system-file repair"] = "SFC-Systemdateireparatur",
        ["DISM RestoreHealth"] = "DISM RestoreHealth",
        ["Flush DNS cache"] = "DNS-Cache leeren",
        ["Renew DHCP lease"] = "DHCP-Lease erneuern",
        ["Microsoft Store cache"] = "Microsoft-Store-Cache",
        ["Component cleanup"] = "Komponentenspeicher bereinigen",
        ["Component cleanup + ResetBase"] = "Komponentenbereinigung + ResetBase",
        ["Winsock reset"] = "Winsock zurücksetzen",
        ["TCP/IP reset"] = "TCP/IP zurücksetzen",
        ["Release DHCP lease"] = "DHCP-Lease freigeben",
        ["Clear ARP cache"] = "ARP-Cache leeren",
        ["Analyze system drive"] = "Systemlaufwerk analysieren",
        ["ReTrim system drive"] = "Systemlaufwerk retrimmen",
        ["CHKDSK online scan"] = "CHKDSK-Onlinescan",
        ["Windows Update service"] = "Windows-Update-Dienst",
        ["Recent installed updates"] = "Zuletzt installierte Updates",
        ["Storage Health"] = "Speicherzustand",
        ["Network Tools"] = "Netzwerk-Tools",
        ["File System"] = "Dateisystem",
        ["Windows Update"] = "Windows Update",
        ["Quick Diagnostics"] = "Schnelldiagnose",
        ["Reports"] = "Berichte",
        ["Console Log"] = "Konsolenprotokoll",
        ["Quick Helpers (Beginner-friendly)"] = "Schnellhilfen (einsteigerfreundlich)",
        ["SMART / Disk Life (Used & Life %)"] = "SMART / Laufwerkszustand (Nutzung & Lebensdauer %)",
        ["Refresh SMART / Life"] = "SMART / Zustand aktualisieren",
        ["Clear Console"] = "Konsole leeren",
        ["Export Log"] = "Protokoll speichern",
        ["Save Log"] = "Protokoll speichern",
        ["Save to File"] = "In Datei speichern",
        ["Export & Support Bundle"] = "Export & Support-Bundle",
        ["More export formats"] = "Weitere Exportformate",
        ["Search diagnostics and repairs"] = "Diagnosen und Reparaturen durchsuchen",
        ["Filter the actions below by name or purpose."] = "Filtere die Aktionen unten nach Name oder Zweck.",
        ["Cancel running task"] = "Laufende Aufgabe abbrechen",
        ["Cancel task"] = "Aufgabe abbrechen",
        ["Stop the running task? Windows servicing commands should normally be allowed to finish."] = "Laufende Aufgabe abbrechen? Windows-Wartungsbefehle sollten normalerweise bis zum Ende laufen.",
        ["[Busy] Another diagnostic or repair task is already running."] = "[Beschäftigt] Es läuft bereits eine Diagnose- oder Reparaturaufgabe.",
        ["Choose where to save each export file."] = "Wähle aus, wo jede Datei gespeichert werden soll.",
        ["Include full keys & MAC (sensitive)"] = "Vollständige Keys & MAC einbeziehen (sensibel)",
        ["Tip: Enable Advanced Mode to include full keys/MAC in export."] = "Tipp: Aktiviere den erweiterten Modus, um vollständige Keys/MAC einzubeziehen.",
        ["Save as"] = "Speichern als",
        ["About WinSight"] = "Über WinSight",
        ["General"] = "Allgemein",
        ["Support"] = "Support",
        ["Links"] = "Links",
        ["Need help? Contact support."] = "Brauchst du Hilfe? Kontaktiere den Support.",
        ["Contact support"] = "Support kontaktieren",
        ["Official website and releases"] = "Offizielle Website und Releases",
        ["Source code and issue tracker"] = "Quellcode und Issue-Tracker",
        ["Get help by email or join the community on Discord."] = "Erhalte Hilfe per E-Mail oder tritt der Community auf Discord bei.",
        ["Open link"] = "Link öffnen",
        ["Open Discord"] = "Discord öffnen",
        ["No Discord link configured"] = "Kein Discord-Link konfiguriert",
        ["Theme"] = "Design",
        ["Mode"] = "Modus",
        ["Language"] = "Sprache",
        ["Click to switch between Basic and Advanced mode"] = "Zwischen Basis- und erweitertem Modus wechseln",
        ["Administrator mode"] = "Administrator-Modus",
        ["WinSight is already running as Administrator."] = "WinSight läuft bereits als Administrator.",
        ["Dark"] = "Dunkel",
        ["Light"] = "Hell",
        ["Basic"] = "Basis",
        ["Advanced"] = "Erweitert",
        ["English"] = "Englisch",
        ["German"] = "Deutsch",
        ["Hide menu"] = "Menü ausblenden",
        ["Show menu"] = "Menü anzeigen",
        ["Hide navigation"] = "Navigation ausblenden",
        ["Show navigation"] = "Navigation anzeigen",
        ["Collapse navigation"] = "Navigation einklappen",
        ["Expand navigation"] = "Navigation ausklappen",
        ["Menu"] = "Menü",
        ["Dry run (explain only)"] = "Trockenlauf (nur erklären)",
        ["Confirm risky actions"] = "Riskante Aktionen bestätigen",
        ["Show admin-required actions"] = "Admin-pflichtige Aktionen anzeigen",
        ["Show risky actions"] = "Riskante Aktionen anzeigen",
        ["Repair / Checks preferences"] = "Reparatur-/Prüfungs-Einstellungen",
        ["Tip: Basic mode is ideal for regular users. Advanced mode unlocks deeper diagnostics and repair tools."] = "Tipp: Der Basis-Modus ist ideal für normale Nutzer. Der erweiterte Modus schaltet tiefere Diagnose- und Reparaturtools frei.",
        ["About Basic and Advanced mode"] = "Informationen zu Basis- und erweitertem Modus",
        ["Created by Dorsazo"] = "Erstellt von Dorsazo",
        ["Precision insights for your PC."] = "Präzise Einblicke für deinen PC.",
        ["Built for modern Windows"] = "Für modernes Windows entwickelt",
        ["Local diagnostics, no account required."] = "Lokale Diagnose, kein Konto erforderlich.",
        ["Quick access"] = "Schnellzugriff",
        ["Show"] = "Anzeigen",
        ["Hide"] = "Verbergen",
        ["Copy"] = "Kopieren",
        ["Copy value"] = "Wert kopieren",
        ["Copy full value"] = "Vollständigen Wert kopieren",
        ["Copy visible value"] = "Sichtbaren Wert kopieren",
        ["Copy this sensitive value to the clipboard? WinSight will clear it after 60 seconds if it is unchanged."] = "Diesen sensiblen Wert in die Zwischenablage kopieren? WinSight leert sie nach 60 Sekunden, falls der Inhalt unverändert ist.",
        ["Sensitive clipboard value"] = "Sensibler Zwischenablagewert",
        ["Reveal this sensitive value on screen?"] = "Diesen sensiblen Wert auf dem Bildschirm anzeigen?",
        ["Sensitive value"] = "Sensibler Wert",
        ["Learn what this action does"] = "Erklärung zu dieser Aktion anzeigen",
        ["Unknown"] = "Unbekannt",
        ["Unavailable"] = "Nicht verfügbar",
        ["Status: Refreshing SMART / disk life data..."] = "Status: SMART-/Laufwerksdaten werden aktualisiert...",
        ["Status: SMART / life data updated (Administrator mode)"] = "Status: SMART-/Lebensdauerdaten aktualisiert (Administrator-Modus)",
        ["Status: SMART / life data updated (Standard user mode)"] = "Status: SMART-/Lebensdauerdaten aktualisiert (Standardbenutzer-Modus)",
        ["Status: SMART life % unavailable, loading fallback disk status..."] = "Status: SMART-Lebensdauer % nicht verfügbar, Fallback-Laufwerksstatus wird geladen...",
        ["Status: Basic disk status loaded (SMART life % not exposed)"] = "Status: Basis-Laufwerksstatus geladen (SMART-Lebensdauer % nicht verfügbar)",
        ["Status: Disk health provider unavailable on this machine"] = "Status: Laufwerkszustandsanbieter auf diesem Gerät nicht verfügbar",
        ["Status: Disk life refresh failed"] = "Status: Laufwerksaktualisierung fehlgeschlagen",
        ["Admin required"] = "Admin erforderlich",
        ["Admin"] = "Admin",
        ["Windows"] = "Windows",
        ["System"] = "System",
        ["Repair"] = "Reparatur",
        ["Administrator required"] = "Administrator erforderlich",
        ["Relaunch failed"] = "Neustart fehlgeschlagen",
        ["Confirm risky action"] = "Riskante Aktion bestätigen",
        ["Could not resolve executable path."] = "Pfad zur ausführbaren Datei konnte nicht ermittelt werden.",
        ["Could not restart as Administrator."] = "Konnte nicht als Administrator neu starten.",
        ["No command was executed."] = "Es wurde kein Befehl ausgeführt.",
        ["[Note] A reboot may be needed for full effect."] = "[Hinweis] Für die volle Wirkung kann ein Neustart nötig sein.",
        ["Reboot possible"] = "Neustart möglich",
        ["Confirm first"] = "Erst bestätigen",
        ["Reboot may be needed"] = "Neustart könnte nötig sein",
        ["Got it"] = "Verstanden",
        ["Command preview"] = "Befehlsvorschau",
        ["What this does"] = "Was das macht",
        ["When to use"] = "Wann nutzen",
        ["Heads up"] = "Hinweis",
        ["Manual update check"] = "Manuelle Updateprüfung",
        ["Checks the WinSight website after you click the button. Public GitLab releases are used only as a fallback. No device report or identifier is sent."] = "Prüft nach einem Klick die WinSight-Website. Öffentliche GitLab-Releases werden nur als Fallback verwendet. Es werden keine Geräteberichte oder Kennungen gesendet.",
        ["Check for updates"] = "Nach Updates suchen",
        ["Neither the WinSight website nor the fallback release service could be reached."] = "Weder die WinSight-Website noch der Fallback-Release-Dienst konnten erreicht werden.",
        ["WinSight update check"] = "WinSight-Updateprüfung",
        ["Update check"] = "Updateprüfung",
        ["Show what will run, but do not execute commands."] = "Zeigt die geplanten Schritte, ohne Befehle auszuführen.",
        ["Ask before running actions that may reset network/update state."] = "Vor Aktionen nachfragen, die Netzwerk- oder Updatezustände zurücksetzen können.",
        ["Email support"] = "Support per E-Mail kontaktieren",
        ["Copy support email"] = "Support-E-Mail kopieren",
        ["Restart WinSight as Administrator"] = "WinSight als Administrator neu starten",
        ["Requires Administrator rights. Click to restart WinSight in admin mode."] = "Erfordert Administratorrechte. Klicke, um WinSight im Administrator-Modus neu zu starten.",
        ["Some repair actions need admin mode. You can still browse all actions, but admin-required ones are dimmed."] = "Einige Reparaturaktionen benötigen den Administrator-Modus. Du kannst weiterhin alle Aktionen ansehen; Admin-Aktionen sind abgeblendet.",
        ["All diagnostic and repair actions are available."] = "Alle Diagnose- und Reparaturaktionen sind verfügbar.",
        ["Admin-required actions are dimmed. Use Restart as Admin in the top bar when needed."] = "Admin-Aktionen sind abgeblendet. Verwende bei Bedarf ‚Als Admin neu starten‘ in der oberen Leiste.",
        ["Disk"] = "Laufwerk",
        ["Drive"] = "Laufwerk",
        ["Total (GB)"] = "Gesamt (GB)",
        ["Free (GB)"] = "Frei (GB)",
        ["Used (GB)"] = "Belegt (GB)",
        ["Name"] = "Name",
        ["Driver"] = "Treiber",
        ["Used %"] = "Verwendet %",
        ["Life % / Status"] = "Lebensdauer % / Status",
        ["Exports are redacted by default. Review the privacy mode before sharing a file."] = "Exporte sind standardmäßig anonymisiert. Prüfe den Datenschutzmodus, bevor du eine Datei teilst.",
        ["Include personal/device identifiers and full product keys"] = "Persönliche/Gerätekennungen und vollständige Produktschlüssel einbeziehen",
        ["Redacted mode removes username, computer name, IP, MAC, MachineGuid and Product ID. Hardware models and Windows version remain included."] = "Der anonymisierte Modus entfernt Benutzername, Computername, IP, MAC, MachineGuid und Produkt-ID. Hardwaremodelle und Windows-Version bleiben enthalten.",
        ["Structured, redacted diagnostics for tools."] = "Strukturierte, anonymisierte Diagnosedaten für Werkzeuge.",
        ["Simple shareable report page."] = "Einfach teilbare Berichtsseite.",
        ["Formatted report (clean layout, ready to share/print)."] = "Formatierter Bericht mit sauberem Layout zum Teilen oder Drucken.",
        ["Redacted TXT + JSON + PDF with a privacy manifest."] = "Anonymisierte TXT-, JSON- und PDF-Dateien mit Datenschutzmanifest.",
        ["Compare an older WinSight JSON report with the current system."] = "Einen älteren WinSight-JSON-Bericht mit dem aktuellen System vergleichen.",
        ["Save the current Repair/Checks console output."] = "Aktuelle Konsolenausgabe der Reparatur/Prüfungen speichern.",
        ["Readable plain text summary."] = "Lesbare Zusammenfassung als Klartext.",
        ["Formatted report for documentation."] = "Formatierter Bericht für Dokumentationen.",
        ["Spreadsheet-friendly key/value data."] = "Tabellenfreundliche Schlüssel-/Wertdaten.",
        ["Excel workbook with report metadata."] = "Excel-Arbeitsmappe mit Berichtsmetadaten.",
        ["Support Bundle (.zip)"] = "Support-Bundle (.zip)",
        ["Compare Reports"] = "Berichte vergleichen",
        ["Compare a previous WinSight JSON report with the current system."] = "Vergleiche einen früheren WinSight-JSON-Bericht mit dem aktuellen System.",
        ["Choose previous report"] = "Früheren Bericht auswählen",
        ["Create support bundle"] = "Support-Bundle erstellen",
        ["Save console log"] = "Konsolenprotokoll speichern",
        ["Console Log (TXT)"] = "Konsolenprotokoll (TXT)",
        ["Advanced Mode is required before identifiers can be included."] = "Der erweiterte Modus ist erforderlich, bevor Kennungen einbezogen werden können.",
        ["Save WinSight file"] = "WinSight-Datei speichern",
        ["Sensitive export"] = "Sensibler Export",
        ["This export will contain the username, computer name, IP address, MAC address, MachineGuid, Product ID and full product keys. Only share it with a trusted recipient. Continue?"] = "Dieser Export enthält Benutzername, Computername, IP-Adresse, MAC-Adresse, MachineGuid, Produkt-ID und vollständige Produktschlüssel. Teile ihn nur mit vertrauenswürdigen Empfängern. Fortfahren?",
        ["Export complete"] = "Export abgeschlossen",
        ["Select an older WinSight JSON snapshot"] = "Älteren WinSight-JSON-Snapshot auswählen",
        ["No link available."] = "Kein Link verfügbar.",
        ["Copy link"] = "Link kopieren",
        ["Copy link failed"] = "Link konnte nicht kopiert werden",
        ["The link could not be opened securely."] = "Der Link konnte nicht sicher geöffnet werden.",
        ["Open Link failed"] = "Link konnte nicht geöffnet werden",
    };

    /// <summary>
    /// Colour values for the dark theme, keyed by resource name, as "#RRGGBB" strings. The light
    /// table uses exactly the same keys. Add, remove or rename a key in both tables together
    /// so either theme supplies a value for every brush name.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> DarkThemeColors = new Dictionary<string, string>
    {
        ["AppBackgroundBrush"] = "#1E2224",
        ["TopBarBackgroundBrush"] = "#252A2D",
        ["TopBarBorderBrush"] = "#4E585D",
        ["PrimaryTextBrush"] = "#F3F7F4",
        ["SecondaryTextBrush"] = "#D4DDD8",
        ["NavSelectedBrush"] = "#32383B",
        ["NavHoverBrush"] = "#2B3033",
        ["CardBackgroundBrush"] = "#252A2D",
        ["CardBorderBrush"] = "#4E585D",
        ["ButtonBgBrush"] = "#86E0B2",
        ["ButtonHoverBrush"] = "#A6EFC2",
        ["ButtonPressedBrush"] = "#72D49D",
        ["ButtonForegroundBrush"] = "#102015",
        ["FocusRingBrush"] = "#86E0B2",
        ["AccentBrush"] = "#86E0B2",
        ["InputBackgroundBrush"] = "#2B3033",
        ["GridAltRowBrush"] = "#2B3033",
        ["GridHeaderBrush"] = "#32383B",
        ["ConsoleBackgroundBrush"] = "#202426",
        ["ConsoleForegroundBrush"] = "#B6F0CC",
        ["HealthGoodBrush"] = "#86EFAC",
        ["HealthAttentionBrush"] = "#FCD34D",
        ["HealthActionNeededBrush"] = "#FCA5A5",
        ["HealthUnknownBrush"] = "#D4DDD8",
        ["AdminBadgeBackgroundBrush"] = "#312916",
        ["AdminBadgeTextBrush"] = "#FCD34D",
        ["NeutralBadgeBackgroundBrush"] = "#1F2430",
    };

    /// <summary>
    /// Light counterpart of the dark table, with the same brush names. Unlike the translation map,
    /// both theme tables use the default comparer, so a name must match exactly, case included:
    /// "accentbrush" finds nothing. The four button brushes have identical values in both tables,
    /// so buttons keep the same green fill and dark text in either theme. FocusRingBrush and
    /// AccentBrush are a darker green here ("#2E8B57" and "#267A4D") than the dark theme's
    /// "#86E0B2". ConsoleForegroundBrush reuses the light AccentBrush value.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> LightThemeColors = new Dictionary<string, string>
    {
        ["AppBackgroundBrush"] = "#DCEFE3",
        ["TopBarBackgroundBrush"] = "#F7FAF8",
        ["TopBarBorderBrush"] = "#C8D7CE",
        ["PrimaryTextBrush"] = "#18221D",
        ["SecondaryTextBrush"] = "#53635A",
        ["NavSelectedBrush"] = "#DDF4E7",
        ["NavHoverBrush"] = "#EAF7EF",
        ["CardBackgroundBrush"] = "#FFFFFF",
        ["CardBorderBrush"] = "#C8D7CE",
        ["ButtonBgBrush"] = "#86E0B2",
        ["ButtonHoverBrush"] = "#A6EFC2",
        ["ButtonPressedBrush"] = "#72D49D",
        ["ButtonForegroundBrush"] = "#102015",
        ["FocusRingBrush"] = "#2E8B57",
        ["AccentBrush"] = "#267A4D",
        ["InputBackgroundBrush"] = "#F2F7F4",
        ["GridAltRowBrush"] = "#F0F6F2",
        ["GridHeaderBrush"] = "#E5EFE9",
        ["ConsoleBackgroundBrush"] = "#FFFFFF",
        ["ConsoleForegroundBrush"] = "#267A4D",
        ["HealthGoodBrush"] = "#15803D",
        ["HealthAttentionBrush"] = "#B45309",
        ["HealthActionNeededBrush"] = "#B91C1C",
        ["HealthUnknownBrush"] = "#64748B",
        ["AdminBadgeBackgroundBrush"] = "#FEF3C7",
        ["AdminBadgeTextBrush"] = "#92400E",
        ["NeutralBadgeBackgroundBrush"] = "#E2E8F0",
    };

    /// <summary>
    /// Describes one command for a help view: a title, the command text, three explanatory texts,
    /// three yes/no flags and a runtime estimate. Every property is init-only, so all values are
    /// set in the object initializer and are fixed after construction. A property left out of the
    /// initializer keeps its default. String properties therefore start as text, never null: either
    /// a fixed phrase or an empty string.
    /// </summary>
    private sealed class CommandHelpInfo
    {
        /// <summary>
        /// Used as the title when the initializer does not supply one.
        /// </summary>
        public string Title { get; init; } = "Command";
        /// <summary>
        /// Empty by default, so an instance built without it holds no command text. It is never
        /// null.
        /// </summary>
        public string CommandLine { get; init; } = string.Empty;
        /// <summary>
        /// The three explanatory texts default to empty, so an unset one is an empty string rather
        /// than null.
        /// </summary>
        public string What { get; init; } = string.Empty;
        public string WhenToUse { get; init; } = string.Empty;
        public string HeadsUp { get; init; } = string.Empty;
        /// <summary>
        /// The three flags default to false. An instance that sets none of them describes a command
        /// that needs no admin rights, no reboot and is not risky.
        /// </summary>
        public bool NeedsAdmin { get; init; }
        public bool MayNeedReboot { get; init; }
        public bool IsRisky { get; init; }
        /// <summary>
        /// Default estimate for any command that does not state its own. This exact English text is
        /// not a key in the German map above, so a lookup of it there finds no entry.
        /// </summary>
        public string Runtime { get; init; } = "Usually under 2 minutes";
    }


    /// <summary>
    /// One row of disk-life figures. It has public setters, not init-only ones, so a row can be
    /// created first and filled in or changed later. All three values are strings, so figures such
    /// as a used percentage are held as display text. "N/A" stays in a column until something
    /// assigns it.
    /// </summary>
    private sealed class DiskLifeRow
    {
        /// <summary>
        /// "Disk" is a key in the German map (to "Laufwerk"). "N/A", the default of the other two
        /// columns, is not.
        /// </summary>
        public string Disk { get; set; } = "Disk";
        public string Used { get; set; } = "N/A";
        public string Life { get; set; } = "N/A";
    }

    /// <summary>
    /// Builds a new, unpopulated ComboBox that opens its list on a single left click or on Down,
    /// Space or Enter. Each call returns a separate instance with its own two handlers. Each
    /// handler captures that instance, and neither is ever removed, so both live as long as the
    /// control. The method adds no items and selects nothing; the returned box is empty until the
    /// caller fills it.
    /// </summary>
    internal static ComboBox CreateComboBox()
    {
            // Fixed width of 220 device-independent units, with 5 units of margin above and below.
            // Left alignment keeps the box at its fixed width on the left of a wider slot.
            // IsEditable false makes it a pick-only list with no text entry.
            var combo = new ComboBox
            {
                Width = 220,
                Margin = new Thickness(0, 5, 0, 5),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                IsEditable = false
            };

            // Uses the tunnelling Preview event, so this runs before the ComboBox's own mouse
            // handling for the same press. The event is not marked handled, so that default
            // handling still runs afterwards.
            combo.PreviewMouseLeftButtonDown += (_, _) =>
            {
                // The state is read before the default mouse handling runs. When the list is
                // already open, nothing is queued, so a click on an open box is left entirely to
                // the ComboBox's usual behaviour.
                if (!combo.IsDropDownOpen)
                {
                    // Queues the open on the dispatcher at Input priority instead of setting it
                    // now. The current mouse press, including the ComboBox's default handling,
                    // then finishes first, and the queued call runs afterwards and leaves the list
                    // open whatever that handling did. Setting it directly here would let the
                    // default handling that follows act on an already open list.
                    combo.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => combo.IsDropDownOpen = true));
                }
            };

            // Also a tunnelling Preview event, so the handler sees each key before the ComboBox's
            // own key handling and can stop that handling for the keys it uses.
            combo.PreviewKeyDown += (_, e) =>
            {
                // Down, Space and Enter open a closed list. Other keys, and every key while the
                // list is open, fall through to the ComboBox's usual navigation. An opening key is
                // marked handled, so the ComboBox's default key handling does not close the list
                // again.
                if (!combo.IsDropDownOpen && (e.Key == System.Windows.Input.Key.Down || e.Key == System.Windows.Input.Key.Space || e.Key == System.Windows.Input.Key.Enter))
                {
                    // Set directly, unlike the deferred mouse path. Marking the key handled on the
                    // next line stops the default key handling, so nothing runs after this that
                    // could reverse the change.
                    combo.IsDropDownOpen = true;
                    // Only the three opening keys pressed on a closed list reach this line. Arrow
                    // keys on an open list, and all other keys, stay unhandled here.
                    e.Handled = true;
                }
            };

            // Returned with no items, no item source and no selection, so SelectedItem is null
            // until the caller adds items and picks one.
            return combo;
    }
}
