/*
 * Supplies the app's user-facing strings in Polish, English and German and maps any language code
 * onto one of those three. A caller picks a code, usually from DetectSystemLanguageCode or a
 * stored setting, and passes it with a text key to T. T returns the matching string, which may
 * still be a composite format template that needs its arguments. T first runs the code through
 * NormalizeLanguageCode, so null, blank or unknown codes land on English. It then falls back from
 * the chosen table to English, then Polish, then the key itself. Nothing here writes to the tables
 * after the type initializer builds them, so no setup call is needed before the first lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SurfsharkGuardianNative
{
    /// <summary>
    /// Holds no instance state. Every member is static, so callers reach the name, the language
    /// list and the lookup through the class name. The first touch of any static member runs the
    /// initializer that builds the Texts tables.
    /// </summary>
    internal static class GuardianLocalization
    {
        /// <summary>
        /// Display name joined with AppVersion in AppTitle. It is not looked up through T, so it
        /// reads the same in every language. The tray, export and import texts in Texts spell the
        /// product name out inside each translated string, so changing this constant does not
        /// change those strings.
        /// </summary>
        public const string AppName = "VPN Guardian";
        /// <summary>
        /// Version text placed after the name. It is a plain string and is never parsed, so
        /// whatever is written here shows up verbatim in AppTitle.
        /// </summary>
        public const string AppVersion = "2.0";
        /// <summary>
        /// Computed on every read by joining the two constants with a single space, which gives
        /// "VPN Guardian 2.0" with the current values. Because both parts are constants, the result
        /// never changes at run time.
        /// </summary>
        public static string AppTitle => AppName + " " + AppVersion;

        /// <summary>
        /// The only language codes NormalizeLanguageCode and DetectSystemLanguageCode will accept.
        /// Any other code becomes "en". Adding a language needs both an entry here and a table with
        /// the same code in Texts. With only the entry here, the code survives normalization, but T
        /// finds no table for it and every key falls through to English. With only the table,
        /// normalization turns the code into "en" first, so the table is never reached. Name holds
        /// the language's own spelling, for example "Deutsch" for "de".
        /// </summary>
        public static readonly LanguageOption[] Languages = new[]
        {
            new LanguageOption { Code = "pl", Name = "Polski" },
            new LanguageOption { Code = "en", Name = "English" },
            new LanguageOption { Code = "de", Name = "Deutsch" }
        };

        /// <summary>
        /// Outer map from language code to a table of key to text. Both levels use
        /// OrdinalIgnoreCase, so "DE" finds the German table and "subtitle" finds "Subtitle". The
        /// tables are filled through collection initializers, which call Add. A key repeated within
        /// one table, even with different letter case, throws ArgumentException during type
        /// initialization. That failure surfaces as TypeInitializationException on the first use of
        /// any member. Values containing "\n" or "\r\n" carry their own line breaks. Values
        /// containing "{n}" are format templates that T returns unformatted.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Texts = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            { "pl", new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Subtitle", "Natywna aplikacja EXE steruje firewallem, DNS i monitorem." },
                { "ProtectionLoading", "Ochrona: ladowanie..." },
                { "ProtectionOn", "Ochrona: WLACZONA" },
                { "ProtectionOff", "Ochrona: WYLACZONA" },
                { "ProtectionCleanupFailed", "Ochrona: WYLACZONA - cleanup niepelny" },
                { "VpnChecking", "VPN: sprawdzanie tunelu..." },
                { "VpnActive", "VPN: tunel aktywny ({0})" },
                { "VpnInactive", "VPN: tunel nieaktywny lub usluga nie dziala ({0})" },
                { "NoVpnActive", "Tryb: Ochrona bez VPN aktywna" },
                { "MonitorChecking", "Monitor: sprawdzanie..." },
                { "SecureDnsChecking", "Secure DNS: sprawdzanie..." },
                { "HealthChecking", "Health: sprawdzanie integralnosci..." },
                { "ChecksChecking", "VPN/FW/DNS/DoH/Monitor/NCSI/Paranoid/LAN/Strict: sprawdzanie..." },
                { "RecentEvents", "Ostatnie zdarzenia" },
                { "EnableProtection", "Wlacz ochrone" },
                { "DisableProtection", "Wylacz ochrone" },
                { "RepairNow", "Napraw teraz" },
                { "RestoreInternet", "Przywroc internet" },
                { "InternetDiagnosis", "Diagnoza internetu" },
                { "DiagnosticReport", "Raport diagnostyczny" },
                { "ExportSettings", "Eksport ustawien" },
                { "ImportSettings", "Import ustawien" },
                { "StartGui", "Start GUI z Windows" },
                { "AutoEnable", "Auto-wlacz ochrone przy starcie systemu" },
                { "SecureDns", "Bezpieczny DNS bootstrap + auto-fallback" },
                { "DohOnly", "Wymagaj tylko DoH" },
                { "Paranoid", "Tryb Paranoid (IPv6/NetBIOS/LLMNR/Teredo/mDNS)" },
                { "LanCut", "Odcinaj caly LAN" },
                { "StrictTunnel", "Strict tunnel validation (tunel + trasa VPN)" },
                { "WireGuardOnly", "Wymagaj tylko WireGuard" },
                { "PrivacyGuard", "Privacy Guard (NTP/STUN/WebRTC)" },
                { "BlockNtp", "Blokuj synchronizacje czasu NTP poza VPN" },
                { "BlockStun", "Blokuj STUN/WebRTC poza VPN" },
                { "PrivacyTests", "Testy prywatnosci" },
                { "DnsIpLeakTest", "DNS/IP leak" },
                { "WebRtcLeakTest", "WebRTC leak" },
                { "EchTest", "ECH / Secure SNI" },
                { "PrivacyGuide", "Tor/Mullvad Browser" },
                { "DisableNcsi", "Wylacz testy lacznosci Windows (NCSI)" },
                { "StartMinimized", "Startuj zwiniete" },
                { "AdvancedView", "Widok Advanced" },
                { "LanguageLabel", "Jezyk:" },
                { "VpnLabel", "VPN:" },
                { "Show", "Pokaz" },
                { "ExitApp", "Zamknij aplikacje" },
                { "Enabling", "Wlaczanie ochrony..." },
                { "Disabling", "Wylaczanie ochrony..." },
                { "Repairing", "Naprawianie ochrony..." },
                { "RestoringInternet", "Awaryjne przywracanie internetu..." },
                { "DiagnosingInternet", "Diagnozowanie internetu..." },
                { "InternetDiagnosisDone", "Diagnoza internetu zakonczona." },
                { "InternetDiagnosisTitle", "Diagnoza internetu" },
                { "InternetDiagnosisHeader", "Wynik diagnozy internetu:" },
                { "InternetDiagnosisNoStatus", "Nie udalo sie odczytac statusu Guardiana." },
                { "InternetDiagnosisCleanupFailed", "Poprzednie wylaczenie ochrony nie zakonczylo cleanupu: {0}" },
                { "InternetDiagnosisVpnMissing", "Ochrona fail-closed jest wlaczona, ale tunel {0} nie jest aktywny. Internet moze byc celowo zablokowany do czasu polaczenia VPN." },
                { "InternetDiagnosisRouteProblem", "Tunel VPN jest wykryty, ale domyslna trasa internetu nie zostala potwierdzona przez VPN." },
                { "InternetDiagnosisFirewallProblem", "Firewall lub reguly ochrony nie wygladaja poprawnie." },
                { "InternetDiagnosisDnsProblem", "DNS/DoH nie wyglada poprawnie. Strony moga sie nie otwierac mimo dostepu do sieci." },
                { "InternetDiagnosisMonitorProblem", "Monitor ochrony nie jest w oczekiwanym stanie." },
                { "InternetDiagnosisNoVpnDnsDisabled", "Tryb ochrony bez VPN jest aktywny, ale bezpieczny DNS jest wylaczony." },
                { "InternetDiagnosisDisabledFirewallProblem", "Ochrona jest wylaczona, ale firewall nie wrocil do standardowego stanu outbound allow." },
                { "InternetDiagnosisDisabledMonitorProblem", "Ochrona jest wylaczona, ale monitor nadal dziala albo jego stan jest niejednoznaczny." },
                { "InternetDiagnosisGuardianLooksOk", "Guardian nie widzi oczywistej przyczyny blokady. Ochrona wyglada spojnie; sprawdz polaczenie VPN, router lub dostawce internetu." },
                { "InternetDiagnosisGuardianOffLooksOk", "Guardian jest wylaczony i nie widzi aktywnej blokady po swojej stronie. Jesli internetu nadal brak, przyczyna moze byc poza aplikacja." },
                { "InternetDiagnosisSuggestRestore", "Sugestia: uzyj przycisku Przywroc internet, a potem sprawdz polaczenie ponownie." },
                { "InternetDiagnosisSuggestVpn", "Sugestia: polacz VPN albo wylacz ochrone, jesli chcesz korzystac z internetu bez VPN." },
                { "InternetDiagnosisSuggestRepair", "Sugestia: uzyj Napraw teraz. Jesli problem zostanie, uzyj Przywroc internet." },
                { "ProgressEnableFirewall", "Krok: przygotowuje reguly firewalla..." },
                { "ProgressEnableDns", "Krok: ustawiam bezpieczny DNS..." },
                { "ProgressEnablePrivacy", "Krok: wlaczam ustawienia prywatnosci..." },
                { "ProgressEnableMonitor", "Krok: uruchamiam monitor ochrony..." },
                { "ProgressDisableMonitor", "Krok: zatrzymuje monitor ochrony..." },
                { "ProgressDisableRules", "Krok: usuwam reguly ochrony..." },
                { "ProgressRestoreFirewall", "Krok: przywracam standardowe profile firewalla..." },
                { "ProgressRestoreDns", "Krok: przywracam DNS..." },
                { "ProgressRestorePrivacy", "Krok: przywracam ustawienia prywatnosci systemu..." },
                { "ProgressRepairFirewall", "Krok: naprawiam reguly firewalla..." },
                { "ProgressRepairDns", "Krok: sprawdzam i naprawiam DNS..." },
                { "ProgressRepairPrivacy", "Krok: sprawdzam ochrone prywatnosci..." },
                { "ProgressRepairMonitor", "Krok: sprawdzam monitor ochrony..." },
                { "ProgressEmergencyDisable", "Krok: wylaczam ochrone i auto-wlaczanie..." },
                { "ProgressVerify", "Krok: weryfikuje stan ochrony..." },
                { "Saving", "Zapisywanie ustawien..." },
                { "ChangingVpn", "Zmienianie profilu VPN..." },
                { "ChangingLanguage", "Zmienianie jezyka..." },
                { "CheckingStatus", "Sprawdzanie statusu ochrony..." },
                { "Starting", "Trwa uruchamianie aplikacji..." },
                { "HealthPrefix", "Health: " },
                { "NoData", "brak danych" },
                { "None", "brak" },
                { "Yes", "tak" },
                { "No", "nie" },
                { "OffShort", "wyl." },
                { "ErrorShort", "BLAD" },
                { "MonitorLine", "Monitor service: {0} | GUI autostart: {1}" },
                { "DnsLine", "Secure DNS: {0} | aktywne: {1}{2}Serwery: {3}" },
                { "ChecksLine", "VPN route: {0} | Firewall: {1} | DNS: {2} | DoH: {3}{8}Monitor: {4} | NCSI: {5} | Paranoid: {6} | LAN: {7} | Strict: {9}" },
                { "ChecksLinePrivacy", "VPN route: {0} | Firewall: {1} | DNS: {2} | DoH: {3}{8}Monitor: {4} | NCSI: {5} | Paranoid: {6} | LAN: {7} | Strict: {9} | Privacy: {10}" },
                { "LastDnsScan", "Ostatni skan DNS: {0} | Tunel: {1}" },
                { "Ready", "Aplikacja gotowa. Tunel: {0}" },
                { "TrayOn", "VPN Guardian - ochrona wlaczona" },
                { "TrayOff", "VPN Guardian - ochrona wylaczona" },
                { "CloseBusy", "Poczekaj na zakonczenie biezacej akcji ochrony, a potem zamknij aplikacje ponownie." },
                { "TrayBalloon", "Aplikacja nadal dziala w trayu. Kliknij prawym przyciskiem ikonke, aby ja zamknac." },
                { "ExitBlocked", "Trwa akcja Guardiana. Zamknij aplikacje po jej zakonczeniu." },
                { "ClosingAfterRefresh", "Zamykanie aplikacji po zakonczeniu odswiezania statusu..." },
                { "SaveDiagnosticTitle", "Zapisz raport diagnostyczny" },
                { "TextFileFilter", "Plik tekstowy (*.txt)|*.txt" },
                { "JsonFileFilter", "Plik JSON (*.json)|*.json" },
                { "GeneratingReport", "Generowanie raportu diagnostycznego..." },
                { "ReportSaved", "Raport zapisany:\n{0}" },
                { "ReportSavedLine", "Raport zapisany: {0}" },
                { "ExportTitle", "Eksport ustawien VPN Guardian" },
                { "Exporting", "Eksportowanie ustawien..." },
                { "Exported", "Ustawienia wyeksportowane:\n{0}" },
                { "ExportSavedLine", "Eksport zapisany: {0}" },
                { "ImportTitle", "Import ustawien VPN Guardian" },
                { "Importing", "Importowanie ustawien..." },
                { "Imported", "Ustawienia zostaly zaimportowane." },
                { "AuthorInfo", "Autor: valmerex" },
                { "AuthorWebsite", "https://valmerex.example" },
                { "SupportAuthor", "Wesprzyj autora (PayPal)" },
                { "LicenseLink", "Licencja" },
                { "LicenseTitle", "Licencja korzystania" },
                { "LicenseText", "VPN Guardian - licencja korzystania\r\n\r\n1. Program jest udostepniany bezplatnie wylacznie do uzytku domowego i prywatnego.\r\n\r\n2. Uzycie firmowe, komercyjne, instytucjonalne lub w srodowisku pracy wymaga wczesniejszego kontaktu z autorem i uzyskania zgody/licencji komercyjnej. Kontakt: valmerex@valmerex.example.\r\n\r\n3. Zabrania sie modyfikowania, dekompilowania, rozpakowywania, przerabiania, odsprzedazy oraz rozpowszechniania zmodyfikowanych wersji programu bez pisemnej zgody autora.\r\n\r\n4. Program mozna rozpowszechniac bezplatnie w niezmienionej postaci, z zachowaniem nazwy autora i niniejszych warunkow.\r\n\r\n5. Autor jest otwarty na sugestie, zgloszenia bledow i pomysly rozwoju aplikacji. Kontakt: valmerex@valmerex.example.\r\n\r\n6. Program jest narzedziem pomocniczym do ochrony prywatnosci i konfiguracji systemu. Uzytkownik korzysta z niego na wlasna odpowiedzialnosc, szczegolnie gdy aplikacja zmienia reguly firewalla, DNS i ustawienia sieciowe Windows." },
                { "NasLink", "https://homenas.example - Twoj domowy serwer NAS" },
                { "ForumLink", "https://forum.ithardware.pl/ - uzytkownik valmerex" },
                { "OpeningLink", "Otwieranie linku..." },
                { "LinkOpenError", "Nie udalo sie otworzyc linku: {0}" },
                { "HealthProtectionOff", "Ochrona jest wylaczona. Firewall powinien miec zwykly outbound allow." },
                { "HealthCleanupFailed", "Ochrona jest wylaczona, ale cleanup nie zakonczyl sie w pelni: {0}" },
                { "HealthProblems", "Wymaga naprawy: {0}." },
                { "HealthWaitingVpn", "Fail-closed aktywny. Czekam na aktywny tunel {0}." },
                { "HealthRoutePending", "Tunel jest aktywny, ale nie potwierdzilem jeszcze domyslnej trasy VPN. To sygnal do dalszej walidacji, nie awaria ochrony." },
                { "HealthRouteUnknown", "Tunel jest aktywny, ale Windows nie zwrocil jednoznacznie domyslnej trasy VPN. Ochrona nie jest z tego powodu traktowana jako uszkodzona." },
                { "HealthStrictWireGuardOk", "Integralnosc ochrony potwierdzona. Strict tunnel + WireGuard: OK." },
                { "HealthStrictOk", "Integralnosc ochrony potwierdzona. Strict tunnel: OK, aktywny tryb: {0}." },
                { "HealthNoVpnOk", "Ochrona bez VPN aktywna. DNS/DoH, Privacy Guard i prywatnosc systemowa sa wlaczone." },
                { "HealthOk", "Integralnosc ochrony potwierdzona. Tunel, firewall i DNS wygladaja poprawnie." },
                { "ErrorUnknownOption", "Nieznana opcja: {0}." },
                { "ErrorUnknownVpnProvider", "Nieznany profil VPN: {0}. Dostepne profile: {1}." },
                { "ErrorImportFileMissing", "Nie znaleziono pliku importu: {0}" },
                { "ErrorImportInvalid", "Plik nie jest poprawnym eksportem ustawien." },
                { "ErrorOperationBusy", "Trwa inna akcja VPN Guardian. Sprobuj ponownie pozniej." }
            }},
            { "en", new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Subtitle", "Native EXE controls firewall, DNS and the monitor." },
                { "ProtectionLoading", "Protection: loading..." },
                { "ProtectionOn", "Protection: ON" },
                { "ProtectionOff", "Protection: OFF" },
                { "ProtectionCleanupFailed", "Protection: OFF - cleanup incomplete" },
                { "VpnChecking", "VPN: checking tunnel..." },
                { "VpnActive", "VPN: tunnel active ({0})" },
                { "VpnInactive", "VPN: tunnel inactive or service not running ({0})" },
                { "NoVpnActive", "Mode: No-VPN protection active" },
                { "MonitorChecking", "Monitor: checking..." },
                { "SecureDnsChecking", "Secure DNS: checking..." },
                { "HealthChecking", "Health: checking integrity..." },
                { "ChecksChecking", "VPN/FW/DNS/DoH/Monitor/NCSI/Paranoid/LAN/Strict: checking..." },
                { "RecentEvents", "Recent events" },
                { "EnableProtection", "Enable protection" },
                { "DisableProtection", "Disable protection" },
                { "RepairNow", "Repair now" },
                { "RestoreInternet", "Restore internet" },
                { "InternetDiagnosis", "Internet diagnosis" },
                { "DiagnosticReport", "Diagnostic report" },
                { "ExportSettings", "Export settings" },
                { "ImportSettings", "Import settings" },
                { "StartGui", "Start GUI with Windows" },
                { "AutoEnable", "Auto-enable protection at system startup" },
                { "SecureDns", "Secure DNS bootstrap + auto-fallback" },
                { "DohOnly", "Require DoH only" },
                { "Paranoid", "Paranoid mode (IPv6/NetBIOS/LLMNR/Teredo/mDNS)" },
                { "LanCut", "Cut all LAN" },
                { "StrictTunnel", "Strict tunnel validation (tunnel + VPN route)" },
                { "WireGuardOnly", "Require WireGuard only" },
                { "PrivacyGuard", "Privacy Guard (NTP/STUN/WebRTC)" },
                { "BlockNtp", "Block NTP time sync outside VPN" },
                { "BlockStun", "Block STUN/WebRTC outside VPN" },
                { "PrivacyTests", "Privacy tests" },
                { "DnsIpLeakTest", "DNS/IP leak" },
                { "WebRtcLeakTest", "WebRTC leak" },
                { "EchTest", "ECH / Secure SNI" },
                { "PrivacyGuide", "Tor/Mullvad Browser" },
                { "DisableNcsi", "Disable Windows connectivity checks (NCSI)" },
                { "StartMinimized", "Start minimized" },
                { "AdvancedView", "Advanced view" },
                { "LanguageLabel", "Language:" },
                { "VpnLabel", "VPN:" },
                { "Show", "Show" },
                { "ExitApp", "Exit app" },
                { "Enabling", "Enabling protection..." },
                { "Disabling", "Disabling protection..." },
                { "Repairing", "Repairing protection..." },
                { "RestoringInternet", "Emergency internet restore..." },
                { "DiagnosingInternet", "Diagnosing internet..." },
                { "InternetDiagnosisDone", "Internet diagnosis finished." },
                { "InternetDiagnosisTitle", "Internet diagnosis" },
                { "InternetDiagnosisHeader", "Internet diagnosis result:" },
                { "InternetDiagnosisNoStatus", "Could not read Guardian status." },
                { "InternetDiagnosisCleanupFailed", "The previous disable action did not finish cleanup: {0}" },
                { "InternetDiagnosisVpnMissing", "Fail-closed protection is on, but the {0} tunnel is not active. Internet may be intentionally blocked until VPN connects." },
                { "InternetDiagnosisRouteProblem", "The VPN tunnel is detected, but the default internet route was not confirmed through VPN." },
                { "InternetDiagnosisFirewallProblem", "Firewall or protection rules do not look correct." },
                { "InternetDiagnosisDnsProblem", "DNS/DoH does not look correct. Websites may fail even if the network is reachable." },
                { "InternetDiagnosisMonitorProblem", "The protection monitor is not in the expected state." },
                { "InternetDiagnosisNoVpnDnsDisabled", "No-VPN protection mode is active, but secure DNS is disabled." },
                { "InternetDiagnosisDisabledFirewallProblem", "Protection is off, but firewall did not return to the standard outbound allow state." },
                { "InternetDiagnosisDisabledMonitorProblem", "Protection is off, but the monitor is still running or its state is unclear." },
                { "InternetDiagnosisGuardianLooksOk", "Guardian does not see an obvious blocker. Protection looks consistent; check the VPN connection, router, or ISP." },
                { "InternetDiagnosisGuardianOffLooksOk", "Guardian is off and does not see an active blocker on its side. If internet is still down, the cause may be outside the app." },
                { "InternetDiagnosisSuggestRestore", "Suggestion: use Restore internet, then check the connection again." },
                { "InternetDiagnosisSuggestVpn", "Suggestion: connect VPN or disable protection if you want to use internet without VPN." },
                { "InternetDiagnosisSuggestRepair", "Suggestion: use Repair now. If the problem remains, use Restore internet." },
                { "ProgressEnableFirewall", "Step: preparing firewall rules..." },
                { "ProgressEnableDns", "Step: setting secure DNS..." },
                { "ProgressEnablePrivacy", "Step: enabling privacy settings..." },
                { "ProgressEnableMonitor", "Step: starting the protection monitor..." },
                { "ProgressDisableMonitor", "Step: stopping the protection monitor..." },
                { "ProgressDisableRules", "Step: removing protection rules..." },
                { "ProgressRestoreFirewall", "Step: restoring standard firewall profiles..." },
                { "ProgressRestoreDns", "Step: restoring DNS..." },
                { "ProgressRestorePrivacy", "Step: restoring system privacy settings..." },
                { "ProgressRepairFirewall", "Step: repairing firewall rules..." },
                { "ProgressRepairDns", "Step: checking and repairing DNS..." },
                { "ProgressRepairPrivacy", "Step: checking privacy protection..." },
                { "ProgressRepairMonitor", "Step: checking the protection monitor..." },
                { "ProgressEmergencyDisable", "Step: disabling protection and auto-enable..." },
                { "ProgressVerify", "Step: verifying protection state..." },
                { "Saving", "Saving settings..." },
                { "ChangingVpn", "Changing VPN profile..." },
                { "ChangingLanguage", "Changing language..." },
                { "CheckingStatus", "Checking protection status..." },
                { "Starting", "Starting application..." },
                { "HealthPrefix", "Health: " },
                { "NoData", "no data" },
                { "None", "none" },
                { "Yes", "yes" },
                { "No", "no" },
                { "OffShort", "off" },
                { "ErrorShort", "ERROR" },
                { "MonitorLine", "Monitor service: {0} | GUI autostart: {1}" },
                { "DnsLine", "Secure DNS: {0} | active: {1}{2}Servers: {3}" },
                { "ChecksLine", "VPN route: {0} | Firewall: {1} | DNS: {2} | DoH: {3}{8}Monitor: {4} | NCSI: {5} | Paranoid: {6} | LAN: {7} | Strict: {9}" },
                { "ChecksLinePrivacy", "VPN route: {0} | Firewall: {1} | DNS: {2} | DoH: {3}{8}Monitor: {4} | NCSI: {5} | Paranoid: {6} | LAN: {7} | Strict: {9} | Privacy: {10}" },
                { "LastDnsScan", "Last DNS scan: {0} | Tunnel: {1}" },
                { "Ready", "Application ready. Tunnel: {0}" },
                { "TrayOn", "VPN Guardian - protection on" },
                { "TrayOff", "VPN Guardian - protection off" },
                { "CloseBusy", "Wait for the current protection action to finish, then close the app again." },
                { "TrayBalloon", "The app is still running in the tray. Right-click the icon to exit it." },
                { "ExitBlocked", "A Guardian action is still running. Exit the app after it finishes." },
                { "ClosingAfterRefresh", "Closing the app after the status refresh finishes..." },
                { "SaveDiagnosticTitle", "Save diagnostic report" },
                { "TextFileFilter", "Text file (*.txt)|*.txt" },
                { "JsonFileFilter", "JSON file (*.json)|*.json" },
                { "GeneratingReport", "Generating diagnostic report..." },
                { "ReportSaved", "Report saved:\n{0}" },
                { "ReportSavedLine", "Report saved: {0}" },
                { "ExportTitle", "Export VPN Guardian settings" },
                { "Exporting", "Exporting settings..." },
                { "Exported", "Settings exported:\n{0}" },
                { "ExportSavedLine", "Export saved: {0}" },
                { "ImportTitle", "Import VPN Guardian settings" },
                { "Importing", "Importing settings..." },
                { "Imported", "Settings were imported." },
                { "AuthorInfo", "Author: valmerex" },
                { "AuthorWebsite", "https://valmerex.example" },
                { "SupportAuthor", "Support the author (PayPal)" },
                { "LicenseLink", "License" },
                { "LicenseTitle", "Usage license" },
                { "LicenseText", "VPN Guardian - usage license\r\n\r\n1. This program is provided free of charge for home and private use only.\r\n\r\n2. Business, commercial, institutional or workplace use requires prior contact with the author and obtaining permission/a commercial license. Contact: valmerex@valmerex.example.\r\n\r\n3. Modifying, decompiling, unpacking, altering, reselling or distributing modified versions of the program is prohibited without the author's written permission.\r\n\r\n4. The program may be distributed free of charge in unchanged form, with the author's name and these terms preserved.\r\n\r\n5. The author is open to suggestions, bug reports and improvement ideas. Contact: valmerex@valmerex.example.\r\n\r\n6. The program is an auxiliary privacy and system-configuration tool. The user uses it at their own risk, especially because the app changes Windows firewall rules, DNS and network settings." },
                { "NasLink", "https://homenas.example - your home NAS server" },
                { "ForumLink", "https://forum.ithardware.pl/ - user valmerex" },
                { "OpeningLink", "Opening link..." },
                { "LinkOpenError", "Could not open link: {0}" },
                { "HealthProtectionOff", "Protection is off. Firewall should use normal outbound allow." },
                { "HealthCleanupFailed", "Protection is off, but cleanup did not finish completely: {0}" },
                { "HealthProblems", "Needs repair: {0}." },
                { "HealthWaitingVpn", "Fail-closed is active. Waiting for an active {0} tunnel." },
                { "HealthRoutePending", "The tunnel is active, but I have not confirmed the default VPN route yet. This is a validation signal, not a protection failure." },
                { "HealthRouteUnknown", "The tunnel is active, but Windows did not return a clear default VPN route. Protection is not treated as broken for this reason." },
                { "HealthStrictWireGuardOk", "Protection integrity confirmed. Strict tunnel + WireGuard: OK." },
                { "HealthStrictOk", "Protection integrity confirmed. Strict tunnel: OK, active mode: {0}." },
                { "HealthNoVpnOk", "No-VPN protection is active. DNS/DoH, Privacy Guard and system privacy protections are enabled." },
                { "HealthOk", "Protection integrity confirmed. Tunnel, firewall and DNS look correct." },
                { "ErrorUnknownOption", "Unknown option: {0}." },
                { "ErrorUnknownVpnProvider", "Unknown VPN profile: {0}. Valid profiles: {1}." },
                { "ErrorImportFileMissing", "The import file was not found: {0}" },
                { "ErrorImportInvalid", "The file is not a valid settings export." },
                { "ErrorOperationBusy", "Another VPN Guardian action is still running. Try again later." }
            }},
            { "de", new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Subtitle", "Native EXE steuert Firewall, DNS und Monitor." },
                { "ProtectionLoading", "Schutz: laden..." },
                { "ProtectionOn", "Schutz: EIN" },
                { "ProtectionOff", "Schutz: AUS" },
                { "ProtectionCleanupFailed", "Schutz: AUS - Cleanup unvollstaendig" },
                { "VpnChecking", "VPN: Tunnel wird geprueft..." },
                { "VpnActive", "VPN: Tunnel aktiv ({0})" },
                { "VpnInactive", "VPN: Tunnel inaktiv oder Dienst laeuft nicht ({0})" },
                { "NoVpnActive", "Modus: Schutz ohne VPN aktiv" },
                { "MonitorChecking", "Monitor: pruefen..." },
                { "SecureDnsChecking", "Secure DNS: pruefen..." },
                { "HealthChecking", "Health: Integritaet wird geprueft..." },
                { "ChecksChecking", "VPN/FW/DNS/DoH/Monitor/NCSI/Paranoid/LAN/Strict: pruefen..." },
                { "RecentEvents", "Letzte Ereignisse" },
                { "EnableProtection", "Schutz aktivieren" },
                { "DisableProtection", "Schutz deaktivieren" },
                { "RepairNow", "Jetzt reparieren" },
                { "RestoreInternet", "Internet wiederherstellen" },
                { "InternetDiagnosis", "Internet-Diagnose" },
                { "DiagnosticReport", "Diagnosebericht" },
                { "ExportSettings", "Einstellungen exportieren" },
                { "ImportSettings", "Einstellungen importieren" },
                { "StartGui", "GUI mit Windows starten" },
                { "AutoEnable", "Schutz beim Systemstart automatisch aktivieren" },
                { "SecureDns", "Secure DNS Bootstrap + Auto-Fallback" },
                { "DohOnly", "Nur DoH erlauben" },
                { "Paranoid", "Paranoid-Modus (IPv6/NetBIOS/LLMNR/Teredo/mDNS)" },
                { "LanCut", "Ganzes LAN blockieren" },
                { "StrictTunnel", "Strict tunnel validation (Tunnel + VPN-Route)" },
                { "WireGuardOnly", "Nur WireGuard verlangen" },
                { "PrivacyGuard", "Privacy Guard (NTP/STUN/WebRTC)" },
                { "BlockNtp", "NTP-Zeitsynchronisierung ausserhalb VPN blockieren" },
                { "BlockStun", "STUN/WebRTC ausserhalb VPN blockieren" },
                { "PrivacyTests", "Privatsphaere-Tests" },
                { "DnsIpLeakTest", "DNS/IP leak" },
                { "WebRtcLeakTest", "WebRTC leak" },
                { "EchTest", "ECH / Secure SNI" },
                { "PrivacyGuide", "Tor/Mullvad Browser" },
                { "DisableNcsi", "Windows-Verbindungstests (NCSI) deaktivieren" },
                { "StartMinimized", "Minimiert starten" },
                { "AdvancedView", "Advanced-Ansicht" },
                { "LanguageLabel", "Sprache:" },
                { "VpnLabel", "VPN:" },
                { "Show", "Anzeigen" },
                { "ExitApp", "App beenden" },
                { "Enabling", "Schutz wird aktiviert..." },
                { "Disabling", "Schutz wird deaktiviert..." },
                { "Repairing", "Schutz wird repariert..." },
                { "RestoringInternet", "Internet wird notfallmaessig wiederhergestellt..." },
                { "DiagnosingInternet", "Internet wird diagnostiziert..." },
                { "InternetDiagnosisDone", "Internet-Diagnose abgeschlossen." },
                { "InternetDiagnosisTitle", "Internet-Diagnose" },
                { "InternetDiagnosisHeader", "Ergebnis der Internet-Diagnose:" },
                { "InternetDiagnosisNoStatus", "Guardian-Status konnte nicht gelesen werden." },
                { "InternetDiagnosisCleanupFailed", "Die vorherige Deaktivierung hat das Cleanup nicht beendet: {0}" },
                { "InternetDiagnosisVpnMissing", "Fail-closed-Schutz ist aktiv, aber der Tunnel {0} ist nicht aktiv. Internet kann absichtlich blockiert sein, bis VPN verbunden ist." },
                { "InternetDiagnosisRouteProblem", "Der VPN-Tunnel wurde erkannt, aber die Standardroute ins Internet wurde nicht ueber VPN bestaetigt." },
                { "InternetDiagnosisFirewallProblem", "Firewall oder Schutzregeln sehen nicht korrekt aus." },
                { "InternetDiagnosisDnsProblem", "DNS/DoH sieht nicht korrekt aus. Webseiten koennen fehlschlagen, obwohl das Netzwerk erreichbar ist." },
                { "InternetDiagnosisMonitorProblem", "Der Schutzmonitor ist nicht im erwarteten Zustand." },
                { "InternetDiagnosisNoVpnDnsDisabled", "Schutz ohne VPN ist aktiv, aber Secure DNS ist deaktiviert." },
                { "InternetDiagnosisDisabledFirewallProblem", "Schutz ist aus, aber die Firewall ist nicht zum Standardzustand outbound allow zurueckgekehrt." },
                { "InternetDiagnosisDisabledMonitorProblem", "Schutz ist aus, aber der Monitor laeuft noch oder sein Zustand ist unklar." },
                { "InternetDiagnosisGuardianLooksOk", "Guardian sieht keine offensichtliche Blockade. Der Schutz wirkt konsistent; pruefe VPN-Verbindung, Router oder Anbieter." },
                { "InternetDiagnosisGuardianOffLooksOk", "Guardian ist aus und sieht keine aktive Blockade auf seiner Seite. Wenn Internet weiter fehlt, kann die Ursache ausserhalb der App liegen." },
                { "InternetDiagnosisSuggestRestore", "Vorschlag: Internet wiederherstellen verwenden und die Verbindung erneut pruefen." },
                { "InternetDiagnosisSuggestVpn", "Vorschlag: VPN verbinden oder Schutz deaktivieren, wenn Internet ohne VPN genutzt werden soll." },
                { "InternetDiagnosisSuggestRepair", "Vorschlag: Jetzt reparieren verwenden. Wenn das Problem bleibt, Internet wiederherstellen verwenden." },
                { "ProgressEnableFirewall", "Schritt: Firewall-Regeln werden vorbereitet..." },
                { "ProgressEnableDns", "Schritt: Secure DNS wird gesetzt..." },
                { "ProgressEnablePrivacy", "Schritt: Privatsphaere-Einstellungen werden aktiviert..." },
                { "ProgressEnableMonitor", "Schritt: Schutzmonitor wird gestartet..." },
                { "ProgressDisableMonitor", "Schritt: Schutzmonitor wird gestoppt..." },
                { "ProgressDisableRules", "Schritt: Schutzregeln werden entfernt..." },
                { "ProgressRestoreFirewall", "Schritt: Standard-Firewallprofile werden wiederhergestellt..." },
                { "ProgressRestoreDns", "Schritt: DNS wird wiederhergestellt..." },
                { "ProgressRestorePrivacy", "Schritt: System-Privatsphaere wird wiederhergestellt..." },
                { "ProgressRepairFirewall", "Schritt: Firewall-Regeln werden repariert..." },
                { "ProgressRepairDns", "Schritt: DNS wird geprueft und repariert..." },
                { "ProgressRepairPrivacy", "Schritt: Privatsphaere-Schutz wird geprueft..." },
                { "ProgressRepairMonitor", "Schritt: Schutzmonitor wird geprueft..." },
                { "ProgressEmergencyDisable", "Schritt: Schutz und Auto-Aktivierung werden deaktiviert..." },
                { "ProgressVerify", "Schritt: Schutzstatus wird verifiziert..." },
                { "Saving", "Einstellungen werden gespeichert..." },
                { "ChangingVpn", "VPN-Profil wird gewechselt..." },
                { "ChangingLanguage", "Sprache wird gewechselt..." },
                { "CheckingStatus", "Schutzstatus wird geprueft..." },
                { "Starting", "App wird gestartet..." },
                { "HealthPrefix", "Health: " },
                { "NoData", "keine Daten" },
                { "None", "keine" },
                { "Yes", "ja" },
                { "No", "nein" },
                { "OffShort", "aus" },
                { "ErrorShort", "FEHLER" },
                { "MonitorLine", "Monitor-Dienst: {0} | GUI-Autostart: {1}" },
                { "DnsLine", "Secure DNS: {0} | aktiv: {1}{2}Server: {3}" },
                { "ChecksLine", "VPN-Route: {0} | Firewall: {1} | DNS: {2} | DoH: {3}{8}Monitor: {4} | NCSI: {5} | Paranoid: {6} | LAN: {7} | Strict: {9}" },
                { "ChecksLinePrivacy", "VPN-Route: {0} | Firewall: {1} | DNS: {2} | DoH: {3}{8}Monitor: {4} | NCSI: {5} | Paranoid: {6} | LAN: {7} | Strict: {9} | Privacy: {10}" },
                { "LastDnsScan", "Letzter DNS-Scan: {0} | Tunnel: {1}" },
                { "Ready", "App bereit. Tunnel: {0}" },
                { "TrayOn", "VPN Guardian - Schutz ein" },
                { "TrayOff", "VPN Guardian - Schutz aus" },
                { "CloseBusy", "Warte, bis die aktuelle Schutzaktion beendet ist, und schliesse die App dann erneut." },
                { "TrayBalloon", "Die App laeuft weiter im Tray. Klicke mit der rechten Maustaste auf das Symbol, um sie zu beenden." },
                { "ExitBlocked", "Eine Guardian-Aktion laeuft noch. Beende die App nach Abschluss." },
                { "ClosingAfterRefresh", "App wird nach Abschluss der Statusaktualisierung geschlossen..." },
                { "SaveDiagnosticTitle", "Diagnosebericht speichern" },
                { "TextFileFilter", "Textdatei (*.txt)|*.txt" },
                { "JsonFileFilter", "JSON-Datei (*.json)|*.json" },
                { "GeneratingReport", "Diagnosebericht wird erstellt..." },
                { "ReportSaved", "Bericht gespeichert:\n{0}" },
                { "ReportSavedLine", "Bericht gespeichert: {0}" },
                { "ExportTitle", "VPN Guardian Einstellungen exportieren" },
                { "Exporting", "Einstellungen werden exportiert..." },
                { "Exported", "Einstellungen exportiert:\n{0}" },
                { "ExportSavedLine", "Export gespeichert: {0}" },
                { "ImportTitle", "VPN Guardian Einstellungen importieren" },
                { "Importing", "Einstellungen werden importiert..." },
                { "Imported", "Einstellungen wurden importiert." },
                { "AuthorInfo", "Autor: valmerex" },
                { "AuthorWebsite", "https://valmerex.example" },
                { "SupportAuthor", "Autor unterstuetzen (PayPal)" },
                { "LicenseLink", "Lizenz" },
                { "LicenseTitle", "Nutzungslizenz" },
                { "LicenseText", "VPN Guardian - Nutzungslizenz\r\n\r\n1. Dieses Programm wird kostenlos ausschliesslich fuer private Nutzung zu Hause bereitgestellt.\r\n\r\n2. Die Nutzung in Firmen, kommerziellen, institutionellen oder beruflichen Umgebungen erfordert vorherigen Kontakt mit dem Autor und eine Genehmigung/kommerzielle Lizenz. Kontakt: valmerex@valmerex.example.\r\n\r\n3. Das Veraendern, Dekompilieren, Entpacken, Bearbeiten, Weiterverkaufen oder Verbreiten geaenderter Versionen des Programms ist ohne schriftliche Genehmigung des Autors untersagt.\r\n\r\n4. Das Programm darf kostenlos in unveraenderter Form verbreitet werden, solange Autorname und diese Bedingungen erhalten bleiben.\r\n\r\n5. Der Autor ist offen fuer Vorschlaege, Fehlermeldungen und Ideen zur Verbesserung. Kontakt: valmerex@valmerex.example.\r\n\r\n6. Das Programm ist ein Hilfswerkzeug fuer Datenschutz und Systemkonfiguration. Die Nutzung erfolgt auf eigenes Risiko, besonders weil die App Windows-Firewallregeln, DNS und Netzwerkeinstellungen aendert." },
                { "NasLink", "https://homenas.example - dein Heim-NAS-Server" },
                { "ForumLink", "https://forum.ithardware.pl/ - Benutzer valmerex" },
                { "OpeningLink", "Link wird geoeffnet..." },
                { "LinkOpenError", "Link konnte nicht geoeffnet werden: {0}" },
                { "HealthProtectionOff", "Schutz ist aus. Die Firewall sollte normales Outbound-Allow verwenden." },
                { "HealthCleanupFailed", "Schutz ist aus, aber das Cleanup wurde nicht vollstaendig abgeschlossen: {0}" },
                { "HealthProblems", "Reparatur erforderlich: {0}." },
                { "HealthWaitingVpn", "Fail-closed ist aktiv. Warte auf einen aktiven {0}-Tunnel." },
                { "HealthRoutePending", "Der Tunnel ist aktiv, aber die Standard-VPN-Route ist noch nicht bestaetigt. Das ist ein Validierungssignal, kein Schutzfehler." },
                { "HealthRouteUnknown", "Der Tunnel ist aktiv, aber Windows hat keine eindeutige Standard-VPN-Route geliefert. Der Schutz gilt deshalb nicht als defekt." },
                { "HealthStrictWireGuardOk", "Schutzintegritaet bestaetigt. Strict tunnel + WireGuard: OK." },
                { "HealthStrictOk", "Schutzintegritaet bestaetigt. Strict tunnel: OK, aktiver Modus: {0}." },
                { "HealthNoVpnOk", "Schutz ohne VPN ist aktiv. DNS/DoH, Privacy Guard und System-Privatsphaere sind aktiviert." },
                { "HealthOk", "Schutzintegritaet bestaetigt. Tunnel, Firewall und DNS sehen korrekt aus." },
                { "ErrorUnknownOption", "Unbekannte Option: {0}." },
                { "ErrorUnknownVpnProvider", "Unbekanntes VPN-Profil: {0}. Gueltige Profile: {1}." },
                { "ErrorImportFileMissing", "Die Importdatei wurde nicht gefunden: {0}" },
                { "ErrorImportInvalid", "Die Datei ist kein gueltiger Export der Einstellungen." },
                { "ErrorOperationBusy", "Eine andere Aktion von VPN Guardian laeuft noch. Bitte spaeter erneut versuchen." }
            }}
        };

        /// <summary>
        /// Reduces free-form input to one of the codes listed in Languages, using "en" as the
        /// catch-all. Examples: " DE " becomes "de", "Pl" becomes "pl", "fr" becomes "en". Full
        /// culture tags are not split, so "pl-PL" becomes "pl-pl", matches nothing and yields "en".
        /// T calls this on every lookup, so callers may pass raw stored settings without cleaning
        /// them first.
        /// </summary>
        public static string NormalizeLanguageCode(string languageCode)
        {
            // Catches null, empty and whitespace-only input in one test. This runs before Trim,
            // which would throw on null.
            if (string.IsNullOrWhiteSpace(languageCode))
            {
                // Blank input means no preference, and English is the default used everywhere in
                // this class.
                return "en";
            }

            // Surrounding spaces are removed and the code is lowercased with invariant rules.
            // Lowercasing this way does not depend on the machine's culture, so the result is the
            // same on every system.
            var normalized = languageCode.Trim().ToLowerInvariant();
            // The comparison ignores case even though normalized is already lowercase. As a
            // result, the Code values in Languages may be written in any case. The method returns
            // the trimmed, lowercased input rather than the Code it matched. T can still find the
            // table for that value because Texts compares codes without regard to case. Any other
            // value falls back to "en".
            return Languages.Any(language => string.Equals(language.Code, normalized, StringComparison.OrdinalIgnoreCase))
                ? normalized
                : "en";
        }

        /// <summary>
        /// Chooses a starting language from the operating system's UI culture. It returns a
        /// lowercase two-letter code from Languages, or "en" when the culture's language is not
        /// listed or anything throws. A German Windows install gives "de", a Polish one "pl", and a
        /// French one "en".
        /// </summary>
        public static string DetectSystemLanguageCode()
        {
            // Culture lookup is wrapped so that any exception ends in the "en" default rather than
            // reaching the caller.
            try
            {
                // InstalledUICulture is the UI culture the operating system was installed with.
                // The null-coalescing operator falls back to the current thread's UI culture if it
                // is ever null.
                var culture = CultureInfo.InstalledUICulture ?? CultureInfo.CurrentUICulture;
                // Only the two-letter ISO 639-1 part is used, so region variants collapse: "de-AT"
                // and "de-DE" both give "de". The invariant culture gives "iv", which is not
                // listed, so the method ends in "en".
                var twoLetter = culture.TwoLetterISOLanguageName;
                // Checked against Languages ignoring case, so only codes this class can translate
                // are returned.
                if (Languages.Any(language => string.Equals(language.Code, twoLetter, StringComparison.OrdinalIgnoreCase)))
                {
                    // Lowercased so the returned code has the same form NormalizeLanguageCode
                    // produces.
                    return twoLetter.ToLowerInvariant();
                }
            }
            catch
            {
            }

            // Reached when the culture's language is not listed, or when the empty catch above
            // swallowed an exception.
            return "en";
        }

        /// <summary>
        /// Looks up the text for key in the given language and falls back step by step: chosen
        /// table, then English, then Polish, then the key itself. It never returns null. A null key
        /// makes the dictionary lookup throw ArgumentNullException. Templates come back
        /// unformatted, so the caller supplies arguments up to the highest index used. For example,
        /// ChecksLine uses {0} through {9} and needs ten arguments, and ChecksLinePrivacy also uses
        /// {10}. In those templates {8}, like {2} in DnsLine, sits between two label segments with
        /// no text around it, so whatever is passed there appears directly between them.
        /// </summary>
        public static string T(string languageCode, string key)
        {
            // The code is normalized first, so a null, blank or unknown code becomes "en" before
            // any table is searched. Example: T("fr", "Yes") searches the English table and
            // returns "yes".
            var normalized = NormalizeLanguageCode(languageCode);
            // Declared once and shared by the three lookups below. Each TryGetValue overwrites it,
            // so a value left over from a failed step is never returned.
            Dictionary<string, string> dictionary;
            // Receives the text from whichever step succeeds.
            string translated;

            // The && short-circuits: the key is searched only if the language table exists.
            // Because normalization only yields codes from Languages, the table is present for all
            // three listed codes. Example: T("de", "Subtitle") returns the German subtitle here.
            if (Texts.TryGetValue(normalized, out dictionary) && dictionary.TryGetValue(key, out translated))
            {
                // First and usual exit: the key exists in the requested language.
                return translated;
            }

            // Second step, reached when the key is missing from the requested table or that table
            // does not exist. English is tried next. For an "en" request this repeats the first
            // lookup and finds nothing new.
            if (Texts.TryGetValue("en", out dictionary) && dictionary.TryGetValue(key, out translated))
            {
                // The key was missing in the chosen language, so English text is shown in its
                // place.
                return translated;
            }

            // Last table tried, reached only when neither the chosen table nor English has the
            // key. A string present only in the Polish table is still shown, in Polish, to users
            // of any language.
            if (Texts.TryGetValue("pl", out dictionary) && dictionary.TryGetValue(key, out translated))
            {
                // Polish text returned because no earlier step found the key.
                return translated;
            }

            // No table has the key, so the key itself is returned as the visible text. This makes
            // a missing entry show up on screen instead of blank. The returned string keeps the
            // caller's casing, so T("en", "missingKey") shows "missingKey".
            return key;
        }

    }
}
