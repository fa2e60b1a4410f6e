/*
 * Supplies user-interface text in Russian or English from one static table keyed by string
 * identifiers, where each entry holds a Russian and an English variant. A single shared instance
 * stores the current language. The indexer and the static T and F helpers all read that shared
 * instance, so one language switch affects every caller at once. When the language changes, the
 * instance first raises PropertyChanged with the indexer's property name so bindings on indexer
 * paths fetch their text again, then raises LanguageChanged for code that builds its strings
 * itself. A key missing from the table comes back as its own text instead of failing.
 */
using System.ComponentModel;

namespace NorroDor.App;

/// <summary>
/// Строки интерфейса на двух языках. Привязка к полю активна - переключение языка
/// обновляет окно сразу, без перезапуска.
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    /// <summary>
    /// The shared instance whose language every lookup uses. The constructor is public, so other
    /// instances can be created, but T always reads I._lang. Setting Lang on another instance
    /// changes only that instance's field and raises only that instance's events, so the text
    /// returned by T and the indexer stays the same.
    /// </summary>
    public static Loc I { get; } = new();

    /// <summary>
    /// Starts as Russian. Only "ru" or "en" is ever stored here, because the setter maps every
    /// other input to one of these two, and T compares against "en" alone.
    /// </summary>
    string _lang = "ru";
    /// <summary>
    /// Raised only by the Lang setter, and always with the indexer name "Item[]", never with a
    /// per-key name. Every binding that goes through the indexer therefore refreshes together.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Plain notification for text that is not bound to the indexer, such as window titles, tray
    /// menu items or status lines set from code. Handlers run synchronously inside the Lang setter,
    /// on whatever thread performed the assignment.
    /// </summary>
    public event Action? LanguageChanged;

    /// <summary>
    /// Binding-friendly form of the lookup, so a binding path such as [Read] resolves to a
    /// translated string. It forwards to the static T, so the result depends on the shared
    /// instance's language, not on the instance being indexed. T looks the key up in Table with the
    /// dictionary's default case-sensitive comparer. For a found key it returns the en variant only
    /// when the language is exactly "en", and the ru variant otherwise. For example, "Read" gives
    /// "Читать" under "ru" and "Read" under "en". An unknown key such as "Nope" is returned
    /// unchanged. A null key makes TryGetValue throw ArgumentNullException.
    /// </summary>
    public string this[string key] => T(key);

    /// <summary>
    /// Current interface language. Reading it is cheap. Writing a different value triggers a full
    /// refresh of bound and code-built text through the two events.
    /// </summary>
    public string Lang
    {
        // Always returns the normalized value, never the raw string that was assigned.
        get => _lang;
        // The order inside the setter matters: the field is updated before either event fires, so
        // any handler that calls T or the indexer already sees the new language.
        set
        {
            // This check compares the incoming value before it is normalized. Assigning "ru" while
            // the language is "ru" returns here. Assigning "de" while it is "ru" passes the check,
            // is mapped to "ru" below, and still raises both events with no visible change.
            if (_lang == value) return;
            // Only the exact, case-sensitive string "en" selects English. Any other value,
            // including "EN", an empty string or null, falls back to Russian. For example,
            // assigning null gives _lang == "ru".
            _lang = value == "en" ? "en" : "ru";
            // "Item[]" is the conventional property name for an indexer. Raising it tells binding
            // engines that every key's value may have changed, so they re-read all indexer
            // bindings without needing a notification per key.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            // Fired after the binding notification, once the new language is in place. Subscribers
            // that rebuild strings with T or F get the new variant.
            LanguageChanged?.Invoke();
        }
    }

    /// <summary>Для кода, не привязанного к полю.</summary>
    public static string T(string key) =>
        Table.TryGetValue(key, out var v) ? (I._lang == "en" ? v.en : v.ru) : key;

    /// <summary>
    /// Looks up the template with T, then substitutes the arguments with string.Format. For
    /// example, F("Segment", 3, 10) gives "3 of 10" in English and "3 из 10" in Russian.
    /// F("Downloading", 42) gives "Downloading the voices... 42%". Callers must pass at least as
    /// many arguments as the template's highest placeholder index plus one. F("DocPages", name)
    /// with one argument throws FormatException, because that template uses {0}, {1} and {2}. An
    /// unknown key is used as the format string itself, so braces in such a key are also parsed as
    /// placeholders. The table stores each entry as a (ru, en) tuple in that order. A few entries,
    /// such as TestRu and TestEn, hold the same sentence in both slots, so those lines sound in one
    /// fixed language whatever the interface language is.
    /// </summary>
    public static string F(string key, params object[] args) => string.Format(T(key), args);

    // ru, en
    static readonly Dictionary<string, (string ru, string en)> Table = new()
    {
        ["Settings"] = ("Настройки", "Settings"),
        ["About"] = ("О программе", "About"),
        ["Minimize"] = ("Свернуть", "Minimize"),
        ["Close"] = ("Закрыть", "Close"),

        ["TextCaption"] = ("ТЕКСТ", "TEXT"),
        ["Paste"] = ("Вставить", "Paste"),
        ["Clear"] = ("Очистить", "Clear"),
        ["TextHint"] = ("Вставьте текст, откройте файл (PDF, Word, EPUB, FB2...) или перетащите его сюда. " +
            "Или просто выделите текст мышью в любой программе - рядом появится кнопка \"Читать\".",
            "Paste text, open a file (PDF, Word, EPUB, FB2...) or drop it here. " +
            "Or just select text with the mouse in any program - a \"Read\" button will appear next to it."),
        ["OpenFile"] = ("Открыть файл", "Open file"),
        ["OpenFilter"] = ("Документы и книги", "Documents and books"),
        ["AllFiles"] = ("Все файлы", "All files"),
        ["DocOpening"] = ("Открываю файл...", "Opening the file..."),
        ["DocPages"] = ("{0} - страница {1} из {2}", "{0} - page {1} of {2}"),
        ["DocOpened"] = ("Файл открыт", "File opened"),
        ["DocOpenedInfo"] = ("{0} - {1} знаков. Нажмите ▶, чтобы читать (или выделите часть текста).", "{0} - {1} characters. Press ▶ to read (or select a part of the text)."),
        ["DocFailed"] = ("Не удалось открыть файл", "Could not open the file"),
        ["DocScan"] = ("В этом PDF нет текста, только картинки страниц (скан). Для сканов нужно распознавание текста (OCR).",
            "This PDF has no text, only page images (a scan). Scans need text recognition (OCR)."),
        ["DocEncrypted"] = ("PDF защищен паролем.", "The PDF is password-protected."),
        ["DocEmpty"] = ("В файле не нашлось текста.", "No text found in the file."),
        ["DocUnsupported"] = ("Этот формат не поддерживается. Подходят PDF, DOCX, DOC, ODT, RTF, EPUB, FB2, HTML, TXT.",
            "This format is not supported. Use PDF, DOCX, DOC, ODT, RTF, EPUB, FB2, HTML, TXT."),
        ["DocNoWord"] = ("Для старого формата .doc нужен Microsoft Word. Сохраните файл как .docx и откройте снова.",
            "The old .doc format needs Microsoft Word. Save the file as .docx and open it again."),
        ["DictButton"] = ("Словарь произношения", "Pronunciation dictionary"),
        ["DictTitle"] = ("Словарь произношения", "Pronunciation dictionary"),
        ["DictHint"] = ("Одна строка - одно слово: слово = как читать. Знак + ставится перед ударной гласной. Регистр не важен.\n" +
            "Риджина = Ридж+ина    CalraTo = Ролк+ульт    ИИ = и-и    Лил+ит (короткая запись)\n" +
            "Ударения понимают голоса Silero (русский). Замены написания работают для всех голосов.",
            "One line - one word: word = how to say it. Case doesn't matter.\n" +
            "GIF = jif    Nguyen = win    SQL = sequel    CalraTo = calrato\n" +
            "For Russian words, put + before the stressed vowel (Silero voices). Respellings work with all voices."),
        ["DictListen"] = ("▶ Послушать строку", "▶ Listen to the line"),
        ["DictListenTip"] = ("Сохранить словарь и прочитать слово из строки, где стоит курсор",
            "Save the dictionary and read the word from the line with the cursor"),
        ["DictSave"] = ("Сохранить", "Save"),
        ["DictSaved"] = ("Сохранено", "Saved"),
        ["DictFile"] = ("Файл: dictionary.txt рядом с программой", "File: dictionary.txt next to the program"),
        ["VoiceCaption"] = ("ГОЛОС", "VOICE"),
        ["SileroHint"] = ("Быстро и четко, отличный русский. Работает и без видеокарты.",
            "Fast and clear, great Russian. Works without a GPU too."),
        ["XttsHint"] = ("Живые интонации, лучше английский. Нужна видеокарта, модель грузится около 30 секунд.",
            "Natural intonation, better English. Needs a GPU, the model loads in about 30 seconds."),
        ["StatusOk"] = ("доступно", "available"),
        ["StatusNeed"] = ("требуется установка", "needs installing"),
        ["StatusPartial"] = ("не докачано", "not finished"),
        ["StatusDamaged"] = ("повреждено", "damaged"),
        ["PartialText"] = ("Голос скачан не до конца. Нажмите \"Скачать\" - загрузка продолжится с того места, где остановилась.",
            "The voice is not fully downloaded. Press \"Download\" - it will continue where it stopped."),
        ["DamagedText"] = ("Часть файлов голоса удалена или повреждена. Нажмите \"Скачать\" - программа скачает недостающее заново.",
            "Some voice files are deleted or damaged. Press \"Download\" - the program will download what's missing."),
        ["Download"] = ("Скачать голоса ({0})", "Download the voices ({0})"),
        ["Downloading"] = ("Скачиваю голоса... {0}%", "Downloading the voices... {0}%"),
        ["SetupTitle"] = ("Нужно скачать голоса", "The voices need to be downloaded"),
        ["SetupText"] = ("Программа читает вслух нейросетью прямо на вашем компьютере. Для этого один раз нужно скачать " +
            "голоса - около {0}, это займет несколько минут.",
            "The program reads aloud with a neural network right on your computer. For that, download the voices once - about {0}, it takes a few minutes."),
        ["SetupButton"] = ("Скачать голоса", "Download the voices"),
        ["SetupRetry"] = ("Повторить", "Retry"),
        ["DownloadBtn"] = ("Скачать", "Download"),
        ["NeedText"] = ("Этот голос нужно скачать - около {0}. Скачивается один раз, дальше читает без интернета.",
            "This voice needs to be downloaded - about {0}. It's downloaded once, then reads offline."),
        ["SetupStop"] = ("Остановить", "Stop"),
        ["SetupAlmost"] = ("Почти готово...", "Almost done..."),
        ["SetupFailed"] = ("Не получилось скачать: {0}. Проверьте интернет и нажмите \"Повторить\" - загрузка продолжится с того же места.",
            "Download failed: {0}. Check the internet connection and press \"Retry\" - it will continue where it stopped."),
        ["SetupBroken"] = ("Голоса повреждены - скачайте их заново.", "The voices are damaged - download them again."),
        ["SetupWait"] = ("Подождите, пока скачаются голоса", "Wait until the voices are downloaded"),
        ["DlFailed"] = ("Не удалось скачать: {0}", "Download failed: {0}"),
        ["XttsLicense"] = ("XTTS-v2 распространяется по лицензии Coqui Public Model License: бесплатно, только для некоммерческого использования.\n\n" +
            "Скачать модель (около {0})?",
            "XTTS-v2 is distributed under the Coqui Public Model License: free, non-commercial use only.\n\nDownload the model (about {0})?"),
        ["Russian"] = ("Русский", "Russian"),
        ["English"] = ("Английский", "English"),
        ["TestVoice"] = ("Послушать голос", "Listen to the voice"),
        ["TestRu"] = ("Привет! Так звучит этот голос. Нравится?", "Привет! Так звучит этот голос. Нравится?"),
        ["TestEn"] = ("Hello! This is how this voice sounds. Do you like it?", "Hello! This is how this voice sounds. Do you like it?"),
        ["VoicesLater"] = ("список появится после загрузки модели", "the list appears after the model loads"),

        ["ReadingCaption"] = ("ЧТЕНИЕ", "READING"),
        ["Speed"] = ("Скорость", "Speed"),
        ["Volume"] = ("Громкость", "Volume"),
        ["PopupSwitch"] = ("Кнопка \"Читать\" у выделения", "\"Read\" button at selection"),
        ["PopupHint"] = ("Выделите текст мышью в браузере, документе, мессенджере - рядом с курсором появится кнопка. " +
            "Горячие клавиши можно назначить в ⚙.",
            "Select text with the mouse in a browser, document or messenger - a button appears next to the cursor. Hotkeys can be set in ⚙."),
        ["Read"] = ("Читать", "Read"),
        ["ReadTip"] = ("Читать текст из поля (или выделенную часть)", "Read the text from the box (or the selected part)"),
        ["StopTip"] = ("Остановить", "Stop"),
        ["PauseTip"] = ("Пауза / дальше", "Pause / resume"),
        ["StReady"] = ("Готово к чтению", "Ready to read"),
        ["StStarting"] = ("Запускаю нейросеть...", "Starting the neural engine..."),
        ["StLoading"] = ("Загружаю голосовую модель... (первый раз дольше)", "Loading the voice model... (slower the first time)"),
        ["StThinking"] = ("Готовлю речь...", "Preparing speech..."),
        ["StReading"] = ("Читаю", "Reading"),
        ["StPaused"] = ("Пауза", "Paused"),
        ["StNoText"] = ("Нет текста для чтения", "No text to read"),
        ["StNoTextHint"] = ("Если кнопка у выделения не забирает текст, нажмите Ctrl+C и в трее \"Читать буфер обмена\".",
            "If the selection button doesn't get the text, press Ctrl+C and choose \"Read clipboard\" in the tray."),
        ["StNeedModel"] = ("Скачайте голос в блоке \"Голос\"", "Download the voice in the \"Voice\" box"),
        ["StLoadFailed"] = ("Не удалось загрузить модель: {0}", "Could not load the model: {0}"),
        ["StEngineMissing"] = ("Не найден голосовой движок (папки runtime и app рядом с программой)",
             "Voice engine not found (runtime and app folders next to the program)"),
        ["StEngineDown"] = ("Голосовой движок остановился, перезапускаю...", "The voice engine stopped, restarting..."),
        ["Segment"] = ("{0} из {1}", "{0} of {1}"),
        ["Gpu"] = ("Видеокарта: {0}", "GPU: {0}"),
        ["Cpu"] = ("Процессор (видеокарта не найдена)", "CPU (no GPU found)"),
        ["CpuChosen"] = ("Процессор", "CPU"),
        ["CpuGpuFailed"] = ("Процессор (видеокарта {0} не запустилась)", "CPU (the {0} GPU failed to start)"),
        ["CpuOtherGpu"] = ("Процессор ({0} не поддерживается, нужна NVIDIA)", "CPU ({0} is not supported, NVIDIA needed)"),
        ["TrayShow"] = ("Открыть NorroDor", "Open NorroDor"),
        ["TrayClipboard"] = ("Читать буфер обмена", "Read clipboard"),
        ["TrayPause"] = ("Пауза / дальше", "Pause / resume"),
        ["TrayStop"] = ("Стоп", "Stop"),
        ["TrayPopup"] = ("Кнопка у выделения", "Button at selection"),
        ["TrayExit"] = ("Выход", "Exit"),
        ["TrayHidden"] = ("NorroDor работает в трее. Выход - через меню значка.", "NorroDor keeps running in the tray. Exit via the icon menu."),
        ["TrayReading"] = ("читает", "reading"),

        ["SelectionCaption"] = ("КНОПКА У ВЫДЕЛЕНИЯ", "BUTTON AT SELECTION"),
        ["SetPopup"] = ("Показывать кнопку \"Читать\" у выделенного текста", "Show the \"Read\" button next to selected text"),
        ["SetIbeam"] = ("Только когда выделяется текст (курсор-палочка)", "Only when text is selected (I-beam cursor)"),
        ["SetIbeamHint"] = ("Выключите, если в какой-то программе кнопка не появляется: тогда она будет всплывать после любого протягивания мышью.",
            "Turn off if the button doesn't appear in some program: it will then pop up after any mouse drag."),
        ["Hotkeys"] = ("ГОРЯЧИЕ КЛАВИШИ", "HOTKEYS"),
        ["HkRead"] = ("Читать выделенное", "Read selection"),
        ["HkPause"] = ("Пауза / дальше", "Pause / resume"),
        ["HkStop"] = ("Стоп", "Stop"),
        ["HkNone"] = ("нет", "none"),
        ["HkPress"] = ("нажмите клавиши…", "press keys…"),
        ["HkClear"] = ("Убрать", "Remove"),
        ["HkTaken"] = ("Занято другой программой", "Used by another program"),
        ["HkRisky"] = ("Эта клавиша будет мешать набору текста", "This key will get in the way of typing"),
        ["HkHint"] = ("Щелкните по полю и нажмите клавишу или сочетание. Esc - отмена.",
            "Click the box and press a key or a combination. Esc - cancel."),
        ["DeviceCaption"] = ("ГДЕ СЧИТАТЬ ГОЛОС", "WHERE TO COMPUTE THE VOICE"),
        ["DevGpu"] = ("Видеокарта", "GPU"),
        ["DevCpu"] = ("Процессор", "CPU"),
        ["DevHint"] = ("На видеокарте XTTS работает в разы быстрее. Silero быстра и на процессоре.",
            "XTTS is many times faster on a GPU. Silero is fast on the CPU too."),
        ["WindowCaption"] = ("ОКНО", "WINDOW"),
        ["SetResize"] = ("Изменять размер окна", "Resizable window"),
        ["SetResizeHint"] = ("Потяните за край или угол окна - все станет пропорционально крупнее. Кнопка □ в " +
            "заголовке или двойной щелчок по нему - на весь экран. Снимите галочку, чтобы вернуть исходный размер.",
            "Drag an edge or corner of the window - everything gets proportionally bigger. The □ button in the title bar or a double-click on it - full screen. Uncheck to return to the original size."),
        ["Maximize"] = ("Развернуть", "Maximize"),
        ["Restore"] = ("Свернуть в окно", "Restore down"),
        ["CloseToTray"] = ("При закрытии окна оставаться в трее", "Keep running in the tray when the window is closed"),
        ["Autostart"] = ("Запускать вместе с Windows (в трее)", "Start with Windows (in the tray)"),

        ["Version"] = ("Версия {0}", "Version {0}"),
        ["Author"] = ("Автор", "Author"),
        ["Site"] = ("Сайт", "Website"),
        ["Support"] = ("Поддержать", "Support"),
        ["SupportAuthor"] = ("♥ Поддержать автора на Patreon", "♥ Support the author on Patreon"),
        ["SupportLava"] = ("или Lava - для России", "or Lava - for Russia"),
        ["ForRussia"] = (" - для России", " - for Russia"),
        ["QrHide"] = ("скрыть QR", "hide QR"),
        ["UsdtTip"] = ("Нажмите, чтобы скопировать адрес. Только USDT в сети TRON (TRC20)!", "Click to copy the address. USDT on the TRON network (TRC20) only!"),
        ["Free_"] = ("Программа распространяется бесплатно", "This program is free"),
        ["Licenses"] = ("Голоса: Silero Models и Coqui XTTS-v2 (некоммерческие лицензии). Ударения: RUAccent. " +
            "Использует PyTorch, NAudio, pdfminer.six (MIT) и striprtf (BSD).",
            "Voices: Silero Models and Coqui XTTS-v2 (non-commercial licenses). Stress: RUAccent. " +
            "Uses PyTorch, NAudio, pdfminer.six (MIT) and striprtf (BSD)."),
        ["Copied"] = ("Скопировано", "Copied"),
    };
}
