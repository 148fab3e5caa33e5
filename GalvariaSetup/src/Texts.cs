/*
 * Every caption the setup window shows, in Russian and Uzbek, in the same voice as the desk app's
 * catalogue. The window asks For with its current language on every rewrite; anything but "uz"
 * reads Russian, as L.Lang does. ErrDisk takes the disk, Version the version, and VersionUpdate
 * the installed version first and the new one second.
 */
namespace Galvaria.Setup
{
    /// <summary>
    /// Only the two shared instances below are ever handed out, so every caller asking for the same
    /// language reads one and the same object, and a field changed on it would change for all of
    /// them.
    /// </summary>
    public class Texts
    {
        /// <summary>
        /// ErrNoPayload, ErrBusy, ErrDisk and ErrGeneric give one caption for each Failure value
        /// the Installer throws. StepClose, StepRemove, StepCopy, StepIcons and StepFinish give one
        /// for each Progress.Step name it reports: close, remove, copy, icons and finish. The
        /// placeholders are string.Format slots, so ErrDisk, Version and VersionUpdate must keep
        /// {0}, and VersionUpdate also {1}, in every language.
        /// </summary>
        public string WindowUninstall, UpdateTitle, InstallTitle, Tag1, Tag2, Minimize, Close,
            UninstallTitle, UninstallLead, UpdateLead, InstallLead, Desktop, DesktopHint, Autostart,
            AutostartHint, RemoveData, RemoveDataHint, NoAdmin, Remove, Update, Install, Cancel,
            DoneUpdated, DoneTitle, DoneText, DoneTextNoIcon, DoneAutostart, Open, FailTitle,
            ErrNoPayload, ErrBusy, ErrDisk, ErrGeneric, Retry, RemovedTitle, RemovedText, NotInstalled,
            StepClose, StepRemove, StepCopy, StepIcons, StepFinish, Version, VersionUpdate;

        /// <summary>
        /// The comparison is exact and case-sensitive, so "UZ", "uz-UZ" or null all read Russian.
        /// Program passes a culture's TwoLetterISOLanguageName, which is two lowercase letters. An
        /// Uzbek UI culture gives "uz" and picks Uz; an English one gives "en" and falls to Ru.
        /// </summary>
        public static Texts For(string lang) { return lang == "uz" ? Uz : Ru; }

        /// <summary>
        /// Russian is the fallback for every language but "uz", so it is the one shown when neither
        /// the saved language nor the UI culture is Uzbek.
        /// </summary>
        static readonly Texts Ru = new Texts
        {
            WindowUninstall = "Удаление Galvaria",
            UpdateTitle = "Обновление Galvaria",
            InstallTitle = "Установка Galvaria",
            Tag1 = "Покупайте выгодно.",
            Tag2 = "Давайте продуктам вторую жизнь.",
            Minimize = "Свернуть",
            Close = "Закрыть",
            UninstallTitle = "Удалить Galvaria?",
            UninstallLead = "Программа и её значки уйдут с этого компьютера. Брони и товары остаются на сервере.",
            UpdateLead = "Новая версия встанет на место прежней. Вход, принтер и настройки сохранятся.",
            InstallLead = "Касса заведения: выдача броней по коду, ярлыки и товары со скидкой.",
            Desktop = "Значок на рабочем столе",
            DesktopHint = "Чтобы открывать программу в один клик",
            Autostart = "Запускать вместе с Windows",
            AutostartHint = "Брони начнут приходить сразу после включения компьютера",
            RemoveData = "Удалить и настройки",
            RemoveDataHint = "Адрес сервера, вход, принтер и язык. Иначе они останутся для следующей установки.",
            NoAdmin = "Только для этого пользователя Windows — права администратора не нужны.",
            Remove = "Удалить",
            Update = "Обновить",
            Install = "Установить",
            Cancel = "Отмена",
            DoneUpdated = "Galvaria обновлена",
            DoneTitle = "Galvaria установлена",
            DoneText = "Значок — на рабочем столе и в меню «Пуск».",
            DoneTextNoIcon = "Программа — в меню «Пуск».",
            DoneAutostart = "Она будет запускаться вместе с Windows.",
            Open = "Открыть Galvaria",
            FailTitle = "Не получилось",
            ErrNoPayload = "Рядом с установщиком нет файлов программы. Распакуйте архив целиком и запустите снова.",
            ErrBusy = "Galvaria ещё открыта. Закройте её — правой кнопкой по значку у часов, «Выход» — и повторите.",
            ErrDisk = "На диске {0} не хватает места. Освободите место и повторите.",
            ErrGeneric = "Что-то пошло не так. Повторите ещё раз.",
            Retry = "Повторить",
            RemovedTitle = "Galvaria удалена",
            RemovedText = "Брони и товары остались на сервере — войдите снова, когда вернёте программу.",
            NotInstalled = "Galvaria не установлена",
            StepClose = "Закрываем Galvaria…",
            StepRemove = "Удаляем файлы…",
            StepCopy = "Копируем файлы…",
            StepIcons = "Создаём значки…",
            StepFinish = "Завершаем…",
            Version = "Версия {0}",
            VersionUpdate = "Версия {0} → {1}",
        };

        /// <summary>
        /// The Uzbek Latin letters oʻ and gʻ are written here with the turned-comma character ʻ,
        /// not an ASCII apostrophe, so a search for these words or an edit to them needs that same
        /// character.
        /// </summary>
        static readonly Texts Uz = new Texts
        {
            WindowUninstall = "Galvariani oʻchirish",
            UpdateTitle = "Galvariani yangilash",
            InstallTitle = "Galvariani oʻrnatish",
            Tag1 = "Foydali xarid qiling.",
            Tag2 = "Mahsulotlarga ikkinchi hayot bering.",
            Minimize = "Yigʻish",
            Close = "Yopish",
            UninstallTitle = "Galvaria oʻchirilsinmi?",
            UninstallLead = "Dastur va uning belgilari bu kompyuterdan oʻchiriladi. Bronlar va tovarlar serverda qoladi.",
            UpdateLead = "Yangi versiya eskisining oʻrniga oʻrnatiladi. Kirish, printer va sozlamalar saqlanadi.",
            InstallLead = "Muassasa kassasi: bronlarni kod boʻyicha berish, yorliqlar va chegirmadagi tovarlar.",
            Desktop = "Ish stolida belgi",
            DesktopHint = "Dasturni bir bosishda ochish uchun",
            Autostart = "Windows bilan birga ishga tushirish",
            AutostartHint = "Kompyuter yoqilishi bilan bronlar kela boshlaydi",
            RemoveData = "Sozlamalarni ham oʻchirish",
            RemoveDataHint = "Server manzili, kirish, printer va til. Aks holda ular keyingi oʻrnatish uchun qoladi.",
            NoAdmin = "Faqat shu Windows foydalanuvchisi uchun — administrator huquqlari kerak emas.",
            Remove = "Oʻchirish",
            Update = "Yangilash",
            Install = "Oʻrnatish",
            Cancel = "Bekor qilish",
            DoneUpdated = "Galvaria yangilandi",
            DoneTitle = "Galvaria oʻrnatildi",
            DoneText = "Belgi ish stolida va «Start» menyusida.",
            DoneTextNoIcon = "Dastur «Start» menyusida.",
            DoneAutostart = "U Windows bilan birga ishga tushadi.",
            Open = "Galvariani ochish",
            FailTitle = "Bajarib boʻlmadi",
            ErrNoPayload = "Oʻrnatuvchi yonida dastur fayllari yoʻq. Arxivni toʻliq oching va qayta ishga tushiring.",
            ErrBusy = "Galvaria hali ochiq. Uni yoping — soat yonidagi belgini oʻng tugma bilan bosing, «Dasturdan chiqish» — va qayta urining.",
            ErrDisk = "{0} diskida joy yetmayapti. Joy boʻshating va qayta urining.",
            ErrGeneric = "Nimadir notoʻgʻri ketdi. Yana bir bor urining.",
            Retry = "Qayta urinish",
            RemovedTitle = "Galvaria oʻchirildi",
            RemovedText = "Bronlar va tovarlar serverda qoldi — dasturni qaytarganingizda qayta kiring.",
            NotInstalled = "Galvaria oʻrnatilmagan",
            StepClose = "Galvaria yopilmoqda…",
            StepRemove = "Fayllar oʻchirilmoqda…",
            StepCopy = "Fayllar nusxalanmoqda…",
            StepIcons = "Belgilar yaratilmoqda…",
            StepFinish = "Yakunlanmoqda…",
            Version = "Versiya {0}",
            VersionUpdate = "Versiya {0} → {1}",
        };
    }
}
