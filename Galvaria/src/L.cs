/*
 * Holds every user-facing text of the desk app in Russian and Uzbek and returns the one for the
 * language currently saved in Store.Current. A single static dictionary maps a dotted key such as
 * "pickup.given" to a two-element array: the Russian text sits first and the Uzbek text second.
 * Plain lookups go through T, F passes the chosen text through string.Format, and Has and Err test
 * keys against the dictionary directly. Err turns an ApiException code into an "err." key, falling
 * back to server text or a generic message. The counted helpers build Russian phrases with one of
 * three noun forms chosen by Plural, while Uzbek puts the unchanging "ta" after the number.
 */
using System;
using System.Collections.Generic;

namespace Galvaria
{
    /// <summary>Dasturdagi yozuvlar: o'zbek va rus.</summary>
    public static partial class L
    {
        /// <summary>Tanlangan til.</summary>
        public static string Lang => Store.Current.Lang == "uz" ? "uz" : "ru";

        /// <summary>
        /// Derived from Lang, which reads Store.Current.Lang on every access, so a language change
        /// in settings shows up on the next call without a restart. Lang maps only the exact
        /// lowercase value "uz" to Uzbek; "UZ", "uz-Latn", an empty value or anything else all fall
        /// back to "ru". Uz is therefore true only when the saved setting is exactly "uz".
        /// </summary>
        static bool Uz => Lang == "uz";

        /// <summary>
        /// The check is exact and case-sensitive, because D is built with the default string
        /// comparer. It says whether a key exists in the catalogue, not whether the current
        /// language has a text for it. Every entry carries both languages, so a key that exists
        /// yields a text either way.
        /// </summary>
        public static bool Has(string key) => D.ContainsKey(key);

        /// <summary>Hozirgi tildagi matn; katalogda yo'q kalit o'zi qaytadi.</summary>
        public static string T(string key) => D.TryGetValue(key, out var t) ? t[Uz ? 1 : 0] : key;

        /// <summary>Hozirgi tildagi matn; kerak bo'lsa argumentlarni qo'yadi.</summary>
        public static string F(string key, params object[] args)
        {
            // The catalogue text for the current language becomes the format string, and args fill
            // its numbered placeholders. For example, F("branch.switched", "Chilonzor") gives
            // "Открыт филиал «Chilonzor»" in Russian and "«Chilonzor» filiali ochildi" in Uzbek;
            // the word order differs, but {0} lands in the right spot in both. If a text refers to
            // {1} and only one argument is passed, string.Format throws FormatException. A literal
            // brace inside a catalogue text would have to be doubled.
            return string.Format(T(key), args);
        }

        /// <summary>Server xatosini hozirgi tilda chiqaradi. Tarjima yo'q bo'lsa ruschada
        /// serverning o'z matni, o'zbekchada esa qisqa umumiy matn ko'rsatiladi.</summary>
        public static string Err(Exception e)
        {
            // Only ApiException carries a server code. Any other exception, such as a failed parse
            // or an I/O error, skips this block and always ends with the generic text.
            if (e is ApiException api)
            {
                // The code is prefixed with "err." and looked up in D, so a server code
                // "rate_limited" resolves to the "err.rate_limited" entry in either language. A
                // catalogue translation always wins over whatever text the server sent. A null
                // Code concatenates to the bare "err.", which matches no entry and moves on to the
                // next check.
                if (D.ContainsKey("err." + api.Code)) return T("err." + api.Code);
                // In Russian, an unknown code falls back to the server's own message, provided it
                // is not empty. In Uzbek, server text is never shown and control drops to the
                // generic message below. An empty message in Russian also drops through to the
                // generic text.
                if (!Uz && api.Message.Length > 0) return api.Message;
            }
            // This is the final fallback for non-API exceptions, unknown codes in Uzbek and
            // unknown codes with an empty server message. It goes through T, so the text follows
            // the current language like every other lookup.
            return T("err.generic");
        }

        /// <summary>Rus tilida son bilan kelishuv: bir, ikki–to'rt va ko'p turi.</summary>
        static string Plural(long n, string one, string few, string many)
        {
            // Only the last digit and the last two digits decide the Russian form. For n = 1021,
            // last is 1 and lastTwo is 21, so 1021 behaves exactly like 21. C# keeps the
            // dividend's sign in %, so a negative n gives negative remainders. Negative counts
            // match neither test and always get the "many" form.
            long last = n % 10, lastTwo = n % 100;
            // A number ends in 1 but not in 11 gets the singular form: 1, 21, 101 and 1001 give
            // "позиция". For 11 and 111, lastTwo is 11, so they fall through. Their last digit 1
            // is outside 2–4, which sends them to "many".
            if (last == 1 && lastTwo != 11) return one;
            // Last digits 2, 3 or 4 take the "few" form unless the number ends in 12, 13 or 14. So
            // 2, 23 and 104 give "позиции", while 12 and 113 skip this branch.
            if (last >= 2 && last <= 4 && (lastTwo < 12 || lastTwo > 14)) return few;
            // Everything else gets the "many" form: 0, 5–20, 25–30, 11–14 at any hundred, and
            // negative numbers. For example, Plural(0, …) and Plural(112, …) both return
            // "позиций".
            return many;
        }

        /// <summary>
        /// Builds the caption for handing out a whole booking, with the count appended after a
        /// middle dot. The number is turned into text by plain string concatenation, with no digit
        /// grouping.
        /// </summary>
        public static string GiveAll(long n)
        {
            // Uzbek uses the same "ta" after any number, so only the Russian branch needs Plural.
            // For example, n = 3 gives "Выдать всё · 3 позиции" or "Hammasini berish · 3 ta", and
            // n = 5 gives "Выдать всё · 5 позиций".
            return Uz ? "Hammasini berish · " + n + " ta"
                     : "Выдать всё · " + n + " " + Plural(n, "позиция", "позиции", "позиций");
        }

        /// <summary>
        /// Same noun forms as GiveAll but without the leading verb. For example, 1 gives "1
        /// позиция", 22 gives "22 позиции" and 11 gives "11 позиций"; in Uzbek it is always "n ta
        /// pozitsiya".
        /// </summary>
        public static string Pieces(long n) =>
            Uz ? n + " ta pozitsiya" : n + " " + Plural(n, "позиция", "позиции", "позиций");

        /// <summary>
        /// Counts bookings with the three Russian forms of "бронь". For example, 21 gives "21
        /// бронь", 3 gives "3 брони" and 0 gives "0 броней"; in Uzbek it is always "n ta bron".
        /// </summary>
        public static string Bookings(long n) =>
            Uz ? n + " ta bron" : n + " " + Plural(n, "бронь", "брони", "броней");

        /// <summary>
        /// The comma-separated catalogue text is split on every access, so each caller gets a fresh
        /// seven-element array it may change freely. Index 0 is Monday and index 6 is Sunday,
        /// unlike System.DayOfWeek, where Sunday is 0. A DayOfWeek value therefore has to be
        /// shifted before it is used as an index. Adding a comma inside a day name would change the
        /// array length.
        /// </summary>
        public static string[] DaysShort => T("sched.daysShort").Split(',');

        /// <summary>
        /// Full day names in the same Monday-first order and with the same fresh-array split as
        /// DaysShort. The Russian names are in the form that follows "в", so they read correctly
        /// when placed into "sched.dayAt" as "в {0} в {1}".
        /// </summary>
        public static string[] DaysLong => T("sched.daysLong").Split(',');

        /// <summary>
        /// Each key maps to exactly two texts, Russian at index 0 and Uzbek at index 1. A new entry
        /// needs both, in that order, and the same placeholders in both strings, or F will format
        /// one language differently or throw. Entries are written with the index initializer, which
        /// assigns through the indexer. A repeated key therefore silently replaces the earlier
        /// entry instead of throwing. Keys whose prefix is "err." double as server error codes, so
        /// their suffix must match the code the server sends exactly.
        /// </summary>
        static readonly Dictionary<string, string[]> D = new Dictionary<string, string[]>
        {
            // Qobiq
            ["app.sub"] = new[] { "Касса заведения", "Muassasa kassasi" },
            ["nav.pickup"] = new[] { "Выдача", "Berish" },
            ["nav.offers"] = new[] { "Товары", "Tovarlar" },
            ["nav.settings"] = new[] { "Настройки", "Sozlamalar" },
            ["nav.site"] = new[] { "Кабинет на сайте", "Saytdagi kabinet" },
            ["nav.siteHint"] = new[] { "История, выручка, заведение — на сайте", "Tarix, tushum, muassasa — saytda" },
            ["logout"] = new[] { "Выйти", "Chiqish" },
            ["role.owner"] = new[] { "Владелец", "Egasi" },
            ["role.cashier"] = new[] { "Кассир", "Kassir" },

            ["venueStatus.pending"] = new[] { "На проверке", "Tekshiruvda" },
            ["venueStatus.active"] = new[] { "На витрине", "Vitrinada" },
            ["venueStatus.blocked"] = new[] { "Заблокировано", "Bloklangan" },
            ["banner.pending"] = new[] { "Заведение на проверке. Товары можно готовить уже сейчас — покупатели увидят их после одобрения.", "Muassasa tekshiruvda. Tovarlarni hozirdan tayyorlash mumkin — xaridorlar ularni tasdiqlangandan keyin koʻradi." },
            ["banner.blocked"] = new[] { "Заведение заблокировано администратором Galvaria. Товары не видны покупателям.", "Muassasa Galvaria administratori tomonidan bloklangan. Tovarlar xaridorlarga koʻrinmaydi." },

            // Filiallar
            ["branch.title"] = new[] { "Филиалы", "Filiallar" },
            ["branch.switched"] = new[] { "Открыт филиал «{0}»", "«{0}» filiali ochildi" },
            ["branch.current"] = new[] { "Открыт сейчас", "Hozir ochiq" },

            // Umumiy
            ["close"] = new[] { "Закрыть", "Yopish" },
            ["retry"] = new[] { "Повторить", "Qayta urinish" },
            ["loadError"] = new[] { "Не удалось загрузить", "Yuklab boʻlmadi" },
            ["loading"] = new[] { "Загружаем…", "Yuklanmoqda…" },
            ["cancel"] = new[] { "Отмена", "Bekor qilish" },
            ["back"] = new[] { "Назад", "Orqaga" },

            // Serverga ulanish
            ["connect.title"] = new[] { "Подключение к Galvaria", "Galvariaga ulanish" },
            ["connect.sub"] = new[] { "Укажите адрес сервера Galvaria. Его даёт администратор платформы.", "Galvaria server manzilini kiriting. Uni platforma administratori beradi." },
            ["connect.address"] = new[] { "Адрес сервера", "Server manzili" },
            ["connect.go"] = new[] { "Подключиться", "Ulanish" },
            ["connect.checking"] = new[] { "Подключаемся…", "Ulanmoqda…" },
            ["connect.failed"] = new[] { "Сервер не отвечает. Проверьте интернет и адрес.", "Server javob bermayapti. Internet va manzilni tekshiring." },
            ["connect.bad"] = new[] { "Это не похоже на адрес. Пример: pickup.example", "Bu manzilga oʻxshamaydi. Masalan: pickup.example" },
            ["connect.retry"] = new[] { "Пробуем снова через {0} с", "{0} soniyadan keyin qayta urinamiz" },

            // Kirish
            ["login.title"] = new[] { "Вход в кабинет заведения", "Muassasa kabinetiga kirish" },
            ["login.hint"] = new[] { "Телефон и пароль — те же, что в кабинете на сайте", "Telefon va parol — saytdagi kabinet bilan bir xil" },
            ["login.phone"] = new[] { "Телефон", "Telefon" },
            ["login.password"] = new[] { "Пароль", "Parol" },
            ["login.go"] = new[] { "Войти", "Kirish" },
            ["login.wrongArea"] = new[] { "Этот аккаунт для другого раздела", "Bu hisob boshqa boʻlim uchun" },
            ["login.server"] = new[] { "Адрес сервера", "Server manzili" },

            ["lg.tag1"] = new[] { "Покупайте выгодно.", "Foydali xarid qiling." },
            ["lg.tag2"] = new[] { "Давайте продуктам вторую жизнь.", "Mahsulotlarga ikkinchi hayot bering." },
            ["lg.title"] = new[] { "Вход в систему", "Tizimga kirish" },
            ["lg.sub"] = new[] { "Введите свои данные для входа", "Kirish uchun maʼlumotlaringizni kiriting" },
            ["lg.phone"] = new[] { "Номер телефона", "Telefon raqami" },
            ["lg.password"] = new[] { "Пароль", "Parol" },
            ["lg.show"] = new[] { "Показать пароль", "Parolni koʻrsatish" },
            ["lg.hide"] = new[] { "Скрыть пароль", "Parolni yashirish" },
            ["lg.remember"] = new[] { "Запомнить меня", "Meni eslab qolish" },
            ["lg.forgot"] = new[] { "Забыли пароль?", "Parolni unutdingizmi?" },
            ["lg.forgotNote"] = new[] { "Пароль владельца сбросит администратор Galvaria, пароль кассира — владелец заведения в «Настройки → Команда».", "Egasining parolini Galvaria administratori, kassirnikini esa muassasa egasi «Sozlamalar → Jamoa» boʻlimida tiklaydi." },
            ["lg.support"] = new[] { "Написать в поддержку", "Qoʻllab-quvvatlashga yozish" },
            ["lg.noAccount"] = new[] { "Нет аккаунта?", "Akkauntingiz yoʻqmi?" },
            ["lg.connect"] = new[] { "Подключить заведение", "Muassasani ulash" },
            ["login.expired"] = new[] { "Вход устарел — войдите снова", "Kirish muddati tugadi — qayta kiring" },

            // Berish
            ["pickup.title"] = new[] { "Выдача заказа", "Buyurtmani berish" },
            ["pickup.codeLabel"] = new[] { "Код покупателя", "Xaridor kodi" },
            ["pickup.codeHint"] = new[] { "Четыре цифры из приложения покупателя. Можно набрать на клавиатуре или считать QR сканером.", "Xaridor ilovasidagi toʻrt raqam. Klaviaturada terish yoki QR-ni skaner bilan oʻqish mumkin." },
            ["pickup.searching"] = new[] { "Ищем бронь…", "Bron qidirilmoqda…" },
            ["pickup.collect"] = new[] { "Получите с покупателя", "Xaridordan oling" },
            ["pickup.giveOut"] = new[] { "Выдать заказ", "Buyurtmani berish" },
            ["pickup.give"] = new[] { "Выдать", "Berish" },
            ["pickup.given"] = new[] { "Заказ {0} выдан", "{0} buyurtma berildi" },
            ["pickup.waiting"] = new[] { "Ждут выдачи", "Berilishi kutilmoqda" },
            ["pickup.waitingEmpty"] = new[] { "Броней сейчас нет", "Hozir bronlar yoʻq" },
            ["pickup.waitingEmptySub"] = new[] { "Когда покупатель забронирует товар, бронь появится здесь. Программа подаст сигнал и покажет уведомление у часов.", "Xaridor tovarni bron qilsa, bron shu yerda paydo boʻladi. Dastur signal beradi va soat yonida xabar koʻrsatadi." },
            ["pickup.today"] = new[] { "Сегодня", "Bugun" },
            ["pickup.todayLine"] = new[] { "выдано {0} · ждут {1} · выручка {2}", "berildi {0} · kutilmoqda {1} · tushum {2}" },
            ["pickup.todayWaiting"] = new[] { "ждут выдачи: {0}", "kutilmoqda: {0}" },
            ["pickup.customer"] = new[] { "Покупатель", "Xaridor" },
            ["pickup.window"] = new[] { "Окно", "Vaqt" },
            ["pickup.cancelOrder"] = new[] { "Отменить бронь", "Bronni bekor qilish" },
            ["pickup.cancelTitle"] = new[] { "Отменить бронь {0}?", "{0} bron bekor qilinsinmi?" },
            ["pickup.cancelReason"] = new[] { "Причина", "Sabab" },
            ["pickup.cancelReasonHint"] = new[] { "Покупатель увидит её в приложении", "Xaridor uni ilovada koʻradi" },
            ["pickup.cancelReasonPh"] = new[] { "Например: закончилось раньше времени", "Masalan: vaqtidan oldin tugab qoldi" },
            ["pickup.cancelled"] = new[] { "Бронь {0} отменена", "{0} bron bekor qilindi" },
            ["pickup.fresh"] = new[] { "новая", "yangi" },

            ["pickup.print"] = new[] { "Печать ярлыка", "Yorliq chop etish" },
            ["pickup.clear"] = new[] { "Сбросить", "Tozalash" },
            ["pickup.erase"] = new[] { "Стереть цифру", "Raqamni oʻchirish" },

            ["pickup.opensIn"] = new[] { "откроется через {0}", "{0}dan keyin ochiladi" },
            ["pickup.closesIn"] = new[] { "ещё {0}", "yana {0}" },
            ["pickup.over"] = new[] { "окно закрыто", "vaqt tugadi" },
            ["pickup.newOrder"] = new[] { "Новая бронь {0}", "Yangi bron {0}" },

            // Tovarlar
            ["offers.new"] = new[] { "Новый товар", "Yangi tovar" },
            ["offers.current"] = new[] { "Текущие", "Joriy" },
            ["offers.past"] = new[] { "Прошедшие", "Oʻtganlar" },
            ["offers.empty"] = new[] { "Товаров пока нет", "Hali tovarlar yoʻq" },
            ["offers.emptySub"] = new[] { "Добавьте еду или товар со скидкой — покупатели увидят их сразу после публикации.", "Ovqat yoki chegirmadagi tovar qoʻshing — xaridorlar ularni joylangan zahoti koʻradi." },
            ["offers.pastEmpty"] = new[] { "Прошедших товаров нет", "Oʻtgan tovarlar yoʻq" },
            ["offers.left"] = new[] { "Осталось", "Qoldi" },
            ["offers.edit"] = new[] { "Изменить", "Tahrirlash" },
            ["offers.pause"] = new[] { "Пауза", "Pauza" },
            ["offers.resume"] = new[] { "Вернуть", "Qaytarish" },
            ["offers.close"] = new[] { "Снять", "Olib tashlash" },
            ["offers.closeTitle"] = new[] { "Снять «{0}» с витрины?", "«{0}» vitrinadan olib tashlansinmi?" },
            ["offers.closeAsk"] = new[] { "Уже сделанные брони останутся — их нужно выдать.", "Qilingan bronlar qoladi — ularni berish kerak." },
            ["offers.closed"] = new[] { "Снято с витрины", "Vitrinadan olib tashlandi" },
            ["offers.repeatToday"] = new[] { "Повторить сегодня", "Bugun takrorlash" },
            ["offers.repeatTomorrow"] = new[] { "На завтра", "Ertaga" },
            ["offers.repeated"] = new[] { "Опубликовано снова", "Qayta joylandi" },
            ["offers.sold"] = new[] { "продано {0}", "{0} ta sotildi" },
            ["offers.more"] = new[] { "Больше на 1", "1 taga koʻp" },
            ["offers.less"] = new[] { "Меньше на 1", "1 taga kam" },
            ["offers.schedule"] = new[] { "Расписание", "Jadval" },
            ["offers.scheduled"] = new[] { "по расписанию", "jadval boʻyicha" },
            ["offers.toSchedule"] = new[] { "Повторять", "Takrorlash" },
            ["offers.toScheduleHint"] = new[] { "Выставлять это автоматически по дням недели", "Buni hafta kunlari boʻyicha avtomatik chiqarish" },
            ["offers.doneToday"] = new[] { "На сегодня всё", "Bugunga yetadi" },
            ["offers.doneTitle"] = new[] { "Снять всё на сегодня?", "Bugungi hammasini vitrinadan olib tashlaysizmi?" },
            ["offers.doneText"] = new[] { "С витрины уйдут {0} на сегодня. Брони, которые уже сделаны, остаются — их нужно выдать. Завтрашнее не трогаем, а расписание сегодня больше ничего не выставит.", "Vitrinadan bugungi {0} olinadi. Qilingan bronlar kuchda qoladi — ularni berish kerak. Ertangilariga tegmaymiz, jadval esa bugun boshqa hech narsa chiqarmaydi." },
            ["offers.doneTextNone"] = new[] { "Сегодня на витрине ничего нет. Расписание сегодня больше ничего не выставит — продолжит завтра.", "Bugun vitrinada hech narsa yoʻq. Jadval bugun boshqa hech narsa chiqarmaydi — ertaga davom etadi." },
            ["offers.doneConfirm"] = new[] { "Снять с витрины", "Vitrinadan olish" },
            ["offers.doneToast"] = new[] { "Снято с витрины: {0}", "Vitrinadan olindi: {0}" },
            ["offers.doneToastNone"] = new[] { "На сегодня всё: расписание сегодня больше ничего не выставит", "Bugunga yetadi: jadval bugun boshqa hech narsa chiqarmaydi" },
            ["offers.undo"] = new[] { "Отменить", "Bekor qilish" },
            ["offers.reopened"] = new[] { "Вернули на витрину: {0}", "Vitrinaga qaytarildi: {0}" },

            // Jadval
            ["sched.empty"] = new[] { "Расписаний пока нет", "Hozircha jadval yoʻq" },
            ["sched.emptySub"] = new[] { "Еду, которая бывает почти каждый день, можно выставлять автоматически: выберите дни и время — дальше без вас.", "Deyarli har kuni boʻladigan ovqatni avtomatik chiqarish mumkin: kunlar va vaqtni tanlang — qolganini tizim qiladi." },
            ["sched.new"] = new[] { "Новое расписание", "Yangi jadval" },
            ["sched.edit"] = new[] { "Расписание", "Jadval" },
            ["sched.next"] = new[] { "Следующий раз {0}", "Keyingi safar {0}" },
            ["sched.soon"] = new[] { "Выставится в ближайшую минуту", "Yaqin daqiqada chiqadi" },
            ["sched.off"] = new[] { "Выключено", "Oʻchirilgan" },
            ["sched.active"] = new[] { "Включено", "Yoqilgan" },
            ["sched.runNow"] = new[] { "Выставить сейчас", "Hozir chiqarish" },
            ["sched.ran"] = new[] { "Выставлено на витрину", "Vitrinaga chiqarildi" },
            ["sched.delete"] = new[] { "Удалить", "Oʻchirish" },
            ["sched.deleteTitle"] = new[] { "Удалить расписание «{0}»?", "«{0}» jadvali oʻchirilsinmi?" },
            ["sched.deleteText"] = new[] { "То, что расписание уже выставило, останется на витрине.", "Jadval allaqachon chiqarganlari vitrinada qoladi." },
            ["sched.deleted"] = new[] { "Расписание удалено", "Jadval oʻchirildi" },
            ["sched.failed"] = new[] { "Последний раз не выставлен: {0}", "Oxirgi safar chiqarilmadi: {0}" },
            ["sched.window"] = new[] { "самовывоз {0}–{1} · выставляется в {2}", "olib ketish {0}–{1} · {2} da chiqadi" },
            ["sched.qty"] = new[] { "{0} шт.", "{0} ta" },
            ["sched.todayAt"] = new[] { "сегодня в {0}", "bugun {0} da" },
            ["sched.tomorrowAt"] = new[] { "завтра в {0}", "ertaga {0} da" },
            ["sched.dayAt"] = new[] { "в {0} в {1}", "{0} {1} da" },

            // Jadval — forma
            ["sched.daysShort"] = new[] { "Пн,Вт,Ср,Чт,Пт,Сб,Вс", "Du,Se,Ch,Pa,Ju,Sh,Ya" },
            ["sched.daysLong"] = new[] { "понедельник,вторник,среду,четверг,пятницу,субботу,воскресенье", "dushanba,seshanba,chorshanba,payshanba,juma,shanba,yakshanba" },
            ["sched.everyDay"] = new[] { "Каждый день", "Har kuni" },
            ["sched.weekdays"] = new[] { "Будни", "Ish kunlari" },
            ["sched.weekend"] = new[] { "Выходные", "Dam olish kunlari" },
            ["sched.days"] = new[] { "Дни недели", "Hafta kunlari" },
            ["sched.window2"] = new[] { "Самовывоз", "Olib ketish" },
            ["sched.publish"] = new[] { "Выставлять в", "Chiqarish vaqti" },
            ["sched.publishHint"] = new[] { "В это время еда появится на витрине. Чем раньше, тем больше покупателей успеют забронировать.", "Shu vaqtda ovqat vitrinada paydo boʻladi. Qanchalik erta boʻlsa, shuncha koʻp xaridor bron qilishga ulguradi." },
            ["sched.qtyEach"] = new[] { "Сколько штук каждый раз", "Har safar necha dona" },
            ["sched.save"] = new[] { "Сохранить расписание", "Jadvalni saqlash" },
            ["sched.saved"] = new[] { "Расписание сохранено", "Jadval saqlandi" },

            ["sched.repeat"] = new[] { "Повторять по расписанию", "Jadval boʻyicha takrorlash" },
            ["sched.repeatHint"] = new[] { "То же самое будет выставляться само в выбранные дни — первый раз со следующего подходящего дня", "Xuddi shunisi tanlangan kunlarda oʻzi chiqadi — birinchi marta keyingi mos kundan" },
            ["sched.repeatSaved"] = new[] { "Выставлено, расписание сохранено", "Chiqarildi, jadval saqlandi" },

            // Oldingi rasmlar
            ["form.pastPhotos"] = new[] { "Из прошлых товаров", "Oldingi tovarlardan" },

            // Berish — kechikish
            ["pickup.late"] = new[] { "опоздает · ждём до {0}", "kechikadi · {0} gacha kutamiz" },
            ["pickup.lateChip"] = new[] { "опоздает на {0} мин · ждём до {1}", "{0} daqiqa kechikadi · {1} gacha kutamiz" },
            ["pickup.lateToast"] = new[] { "Бронь {0}: покупатель опоздает", "{0} bron: xaridor kechikadi" },
            ["pickup.lateBalloon"] = new[] { "Бронь не сгорит до нового времени", "Bron yangi vaqtgacha bekor boʻlmaydi" },

            ["pickup.mine"] = new[] { "Вы выдали сегодня: {0} · {1}", "Bugun siz berdingiz: {0} · {1}" },
            ["pickup.mineHint"] = new[] { "Сверьте с деньгами в кассе в конце смены", "Smena oxirida kassadagi pul bilan solishtiring" },

            // Xabarlar
            ["msg.write"] = new[] { "Написать покупателю", "Xaridorga yozish" },
            ["msg.title"] = new[] { "Сообщения по брони {0}", "{0} bron boʻyicha xabarlar" },
            ["msg.hint"] = new[] { "Номер покупателя скрыт. Сообщение уйдёт ему от бота Galvaria, ответ появится здесь и в чате заведения.", "Xaridor raqami yashirin. Xabar unga Galvaria botidan boradi, javob shu yerda va muassasa chatida koʻrinadi." },
            ["msg.ph"] = new[] { "Например: заказ готов, ждём вас", "Masalan: buyurtma tayyor, kutyapmiz" },
            ["msg.send"] = new[] { "Отправить", "Yuborish" },
            ["msg.empty"] = new[] { "Сообщений пока нет", "Hali xabarlar yoʻq" },
            ["msg.venue"] = new[] { "Заведение", "Muassasa" },
            ["msg.customer"] = new[] { "Покупатель", "Xaridor" },
            ["msg.blocked"] = new[] { "Не доставлено: номер, ссылка или «напрямую»", "Yetkazilmadi: raqam, havola yoki «toʻgʻridan-toʻgʻri»" },
            ["msg.closed"] = new[] { "Переписка по этой брони закрыта", "Bu bron boʻyicha yozishma yopilgan" },
            ["msg.unreachable"] = new[] { "Покупатель бронировал из браузера — написать ему нельзя", "Xaridor brauzerdan bron qilgan — unga yozib boʻlmaydi" },

            // Xabarlar bo'yicha server xatolari
            ["err.message_blocked"] = new[] { "Не отправлено: номера телефонов, ссылки и предложения купить мимо Galvaria передавать нельзя", "Yuborilmadi: telefon raqamlari, havolalar va Galvaria ni chetlab sotib olish takliflarini yuborib boʻlmaydi" },
            ["err.chat_closed"] = new[] { "Переписка по этой брони закрыта", "Bu bron boʻyicha yozishma yopilgan" },
            ["err.customer_unreachable"] = new[] { "Покупатель бронировал из браузера — написать ему нельзя", "Xaridor brauzerdan bron qilgan — unga yozib boʻlmaydi" },

            // Tovarlar — holat va turi
            ["offerStatus.active"] = new[] { "На витрине", "Vitrinada" },
            ["offerStatus.paused"] = new[] { "На паузе", "Pauzada" },
            ["offerStatus.closed"] = new[] { "Снято", "Olib tashlangan" },
            ["offerStatus.soldout"] = new[] { "Распродан", "Sotib boʻlindi" },
            ["offerStatus.over"] = new[] { "Время вышло", "Vaqt tugadi" },

            ["cats.bread"] = new[] { "Нон", "Non" },
            ["cats.meals"] = new[] { "Готовая еда", "Tayyor taom" },
            ["cats.pastry"] = new[] { "Выпечка", "Pishiriqlar" },
            ["cats.groceries"] = new[] { "Продукты", "Oziq-ovqat" },
            ["cats.drinks"] = new[] { "Напитки", "Ichimliklar" },
            ["cats.clothes"] = new[] { "Одежда и обувь", "Kiyim va poyabzal" },
            ["cats.beauty"] = new[] { "Красота", "Goʻzallik" },
            ["cats.electronics"] = new[] { "Техника", "Texnika" },
            ["cats.home"] = new[] { "Для дома", "Uy uchun" },
            ["cats.kids"] = new[] { "Детям", "Bolalar uchun" },
            ["cats.other"] = new[] { "Другое", "Boshqa" },

            ["offerKind.item"] = new[] { "товар со скидкой", "chegirmadagi tovar" },
            ["offerKind.promo"] = new[] { "акция без брони", "bronsiz aksiya" },
            ["offers.noBooking"] = new[] { "без брони", "bronsiz" },
            ["offers.editOnSite"] = new[] { "Акцию меняют в кабинете на сайте", "Aksiya saytdagi kabinetda oʻzgartiriladi" },

            // Yangi tovar — bir forma
            ["form.kind"] = new[] { "Что выкладываете", "Nima joylaysiz" },
            ["form.kind.bag"] = new[] { "Еда", "Ovqat" },
            ["form.kind.item"] = new[] { "Товар со скидкой", "Chegirmadagi tovar" },
            ["form.kindHint.bag"] = new[] { "Еда, оставшаяся к концу дня: покупатель бронирует и забирает сегодня в своё окно.", "Kun oxirida qolgan ovqat: xaridor bron qiladi va bugun oʻz vaqtida olib ketadi." },
            ["form.kindHint.item"] = new[] { "Конкретный товар со скидкой до даты окончания: покупатель бронирует и забирает в течение {0} ч. Акции без брони добавляют в кабинете на сайте.", "Tugash sanasigacha chegirmadagi aniq tovar: xaridor bron qiladi va {0} soat ichida olib ketadi. Bronsiz aksiyalar saytdagi kabinetda qoʻshiladi." },
            ["form.about"] = new[] { "Подробнее", "Batafsil" },
            ["form.aboutPh"] = new[] { "Размеры, условия, что входит в скидку", "Oʻlchamlar, shartlar, chegirmaga nima kiradi" },
            ["form.itemTitlePh"] = new[] { "Например: Куртка зимняя, размеры 46–52", "Masalan: Qishki kurtka, 46–52 oʻlchamlar" },
            ["form.itemQty"] = new[] { "Сколько штук", "Necha dona" },
            ["form.itemQtyLeft"] = new[] { "Осталось штук", "Qolgan dona" },
            ["form.itemQtyRange"] = new[] { "От 1 до 5000", "1 dan 5000 gacha" },
            ["form.itemQtyRange0"] = new[] { "От 0 до 5000", "0 dan 5000 gacha" },
            ["form.until"] = new[] { "Скидка действует до", "Chegirma qachongacha" },
            ["form.untilHint"] = new[] { "Дата в формате ДД.ММ.ГГГГ. Не дольше 92 дней.", "Sana KK.OO.YYYY koʻrinishida. 92 kundan oshmasin." },
            ["form.untilBad"] = new[] { "Дата в формате ДД.ММ.ГГГГ, не раньше сегодня", "Sana KK.OO.YYYY koʻrinishida, bugundan oldin emas" },
            ["err.period_too_long"] = new[] { "Скидка — не дольше 92 дней", "Chegirma 92 kundan oshmasin" },
            ["err.quantity_required"] = new[] { "Укажите количество — хотя бы 1", "Sonini kiriting — kamida 1" },

            ["form.edit"] = new[] { "Изменить товар", "Tovarni tahrirlash" },
            ["form.title"] = new[] { "Название", "Nomi" },
            ["form.titlePh"] = new[] { "Например: Лепёшки, 5 шт", "Masalan: Non, 5 ta" },
            ["form.category"] = new[] { "Категория", "Toifa" },
            ["form.inside"] = new[] { "Что внутри", "Ichida nima bor" },
            ["form.insidePh"] = new[] { "Что примерно входит и как хранить", "Taxminan nima kiradi va qanday saqlash kerak" },
            ["form.photo"] = new[] { "Фото", "Rasm" },
            ["form.photoUpload"] = new[] { "Загрузить фото", "Rasm yuklash" },
            ["form.photoChange"] = new[] { "Заменить", "Almashtirish" },
            ["form.photoRemove"] = new[] { "Убрать", "Olib tashlash" },
            ["form.photoHint"] = new[] { "JPEG, PNG или WebP до 5 МБ. С фото разбирают охотнее.", "JPEG, PNG yoki WebP, 5 MB gacha. Rasmli tovarlar tezroq olinadi." },
            ["form.photoFilter"] = new[] { "Картинки", "Rasmlar" },
            ["form.priceOriginal"] = new[] { "Обычная цена, сум", "Odatiy narx, soʻm" },
            ["form.price"] = new[] { "Цена со скидкой, сум", "Chegirmali narx, soʻm" },
            ["form.discount"] = new[] { "скидка {0}%", "chegirma {0}%" },
            ["form.minDiscount"] = new[] { "Минимальная скидка на Galvaria — {0}%", "Galvariada eng kam chegirma — {0}%" },
            ["form.suggest"] = new[] { "Подсказка: {0} (−{1}%)", "Tavsiya: {0} (−{1}%)" },
            ["form.suggestApply"] = new[] { "Подставить", "Qoʻyish" },
            ["form.quantity"] = new[] { "Сколько штук", "Necha dona" },
            ["form.quantityLeft"] = new[] { "Осталось штук", "Qolgan dona" },
            ["form.quantityRange"] = new[] { "От 1 до 500", "1 dan 500 gacha" },
            ["form.quantityRange0"] = new[] { "От 0 до 500", "0 dan 500 gacha" },
            ["form.pickupWhen"] = new[] { "Когда забирать", "Qachon olib ketiladi" },
            ["form.today"] = new[] { "Сегодня", "Bugun" },
            ["form.tomorrow"] = new[] { "Завтра", "Ertaga" },
            ["form.from"] = new[] { "С", "Dan" },
            ["form.to"] = new[] { "До", "Gacha" },
            ["form.timeFormat"] = new[] { "Время в формате ЧЧ:ММ, например 18:30", "Vaqt SS:DD koʻrinishida, masalan 18:30" },
            ["form.publish"] = new[] { "Опубликовать", "Joylash" },
            ["form.save"] = new[] { "Сохранить", "Saqlash" },
            ["form.saved"] = new[] { "Сохранено", "Saqlandi" },
            ["form.published"] = new[] { "Опубликовано", "Joylandi" },
            ["form.required"] = new[] { "Заполните поле", "Maydonni toʻldiring" },
            ["form.titleShort"] = new[] { "Не короче 2 символов", "Kamida 2 ta belgi" },
            ["form.priceNumber"] = new[] { "Введите цену числом", "Narxni raqam bilan kiriting" },

            // Sozlamalar
            ["s.print"] = new[] { "Печать ярлыков", "Yorliq chop etish" },
            ["s.printSub"] = new[] { "Ярлык на заказ: код, состав, время выдачи. Его кладут к заказу, чтобы не перепутать брони.", "Buyurtma yorligʻi: kod, tarkib, berish vaqti. Bronlar adashmasligi uchun buyurtma yoniga qoʻyiladi." },
            ["s.printer"] = new[] { "Принтер", "Printer" },
            ["s.printerNone"] = new[] { "Не печатать", "Chop etilmasin" },
            ["s.printerOffline"] = new[] { "не подключён", "ulanmagan" },
            ["s.printerMissing"] = new[] { "нет в Windows", "Windowsda yoʻq" },
            ["s.printerLoading"] = new[] { "Ищем принтеры…", "Printerlar qidirilmoqda…" },
            ["s.refresh"] = new[] { "Обновить список", "Roʻyxatni yangilash" },
            ["s.paper"] = new[] { "Ширина ленты", "Lenta kengligi" },
            ["s.paper58"] = new[] { "58 мм", "58 mm" },
            ["s.paper80"] = new[] { "80 мм", "80 mm" },
            ["s.auto"] = new[] { "Печатать сразу, как пришла бронь", "Bron kelishi bilan chop etish" },
            ["s.autoHint"] = new[] { "Ярлык выйдет сам, даже когда окно свёрнуто", "Oyna yigʻilgan boʻlsa ham yorliq oʻzi chiqadi" },
            ["s.copies"] = new[] { "Копий", "Nusxalar soni" },
            ["s.labelName"] = new[] { "Имя покупателя на ярлыке", "Yorliqda xaridor ismi" },
            ["s.labelPrice"] = new[] { "Сумма к оплате на ярлыке", "Yorliqda toʻlov summasi" },
            ["s.labelQr"] = new[] { "QR-код брони на ярлыке", "Yorliqda bron QR-kodi" },
            ["s.test"] = new[] { "Пробная печать", "Sinov chop etish" },
            ["s.preview"] = new[] { "Так выглядит ярлык", "Yorliq koʻrinishi" },

            ["s.sound"] = new[] { "Звук новой брони", "Yangi bron signali" },
            ["s.soundOn"] = new[] { "Подавать сигнал", "Signal berish" },
            ["s.volume"] = new[] { "Громкость", "Ovoz balandligi" },
            ["s.vol1"] = new[] { "Тихо", "Past" },
            ["s.vol2"] = new[] { "Средне", "Oʻrta" },
            ["s.vol3"] = new[] { "Громко", "Baland" },
            ["s.soundTest"] = new[] { "Проверить", "Tekshirish" },
            ["s.repeat"] = new[] { "Повторять, пока бронь не выдана", "Bron berilmaguncha takrorlash" },
            ["s.repeatHint"] = new[] { "Сигнал каждые 20 секунд", "Har 20 soniyada signal" },

            ["s.app"] = new[] { "Программа", "Dastur" },
            ["s.autostart"] = new[] { "Запускать вместе с Windows", "Windows bilan birga ishga tushirish" },
            ["s.tray"] = new[] { "При закрытии сворачивать к часам", "Yopilganda soat yoniga yigʻish" },
            ["s.trayHint"] = new[] { "Программа продолжит принимать брони, подавать сигнал и печатать ярлыки", "Dastur bronlarni qabul qilish, signal berish va yorliq chop etishda davom etadi" },
            ["s.fullscreen"] = new[] { "Во весь экран", "Toʻliq ekran" },
            ["s.fullscreenHint"] = new[] { "Клавиша F11", "F11 tugmasi" },
            ["s.lang"] = new[] { "Язык", "Til" },

            ["s.server"] = new[] { "Сервер", "Server" },
            ["s.serverHint"] = new[] { "Меняйте, только если администратор Galvaria дал новый адрес.", "Faqat Galvaria administratori yangi manzil bergan boʻlsa oʻzgartiring." },
            ["s.serverSaved"] = new[] { "Подключено к {0}", "{0}ga ulandi" },
            ["s.version"] = new[] { "Версия {0}", "Versiya {0}" },

            // Holat satri
            ["status.online"] = new[] { "На связи", "Aloqa bor" },
            ["status.offline"] = new[] { "Нет связи с сервером — пробуем снова", "Server bilan aloqa yoʻq — qayta urinmoqdamiz" },
            ["status.printer"] = new[] { "Ярлыки: {0}", "Yorliqlar: {0}" },
            ["status.noPrinter"] = new[] { "Ярлыки не печатаются", "Yorliqlar chop etilmaydi" },

            // Tepsi
            ["tray.open"] = new[] { "Открыть Galvaria", "Galvariani ochish" },
            ["tray.exit"] = new[] { "Выход", "Dasturdan chiqish" },
            ["tray.hintTitle"] = new[] { "Galvaria работает", "Galvaria ishlayapti" },
            ["tray.hintText"] = new[] { "Программа свёрнута к часам и продолжает принимать брони. Выход — правой кнопкой по значку.", "Dastur soat yoniga yigʻildi va bronlarni qabul qilmoqda. Chiqish — belgini oʻng tugma bilan bosing." },
            ["tray.fresh"] = new[] { "Новых броней: {0}", "Yangi bronlar: {0}" },

            // Chop etish — ogohlantirish
            ["print.noPrinter"] = new[] { "Принтер для ярлыков не выбран. Выберите его в «Настройках».", "Yorliq printeri tanlanmagan. Uni «Sozlamalar»da tanlang." },
            ["print.unavailable"] = new[] { "Принтер «{0}» недоступен. Проверьте, что он включён и подключён.", "«{0}» printeri ishlamayapti. Yoqilgani va ulanganini tekshiring." },
            ["print.failed"] = new[] { "Не удалось напечатать ярлык", "Yorliqni chop etib boʻlmadi" },
            ["print.sent"] = new[] { "Ярлык {0} отправлен на печать", "{0} yorligʻi chop etishga yuborildi" },
            ["print.testSent"] = new[] { "Пробный ярлык отправлен на «{0}»", "Sinov yorligʻi «{0}»ga yuborildi" },

            // Yorliqqa qo'yiladigan matn
            ["label.pickup"] = new[] { "Забрать", "Olib ketish" },
            ["label.customer"] = new[] { "Покупатель", "Xaridor" },
            ["label.pay"] = new[] { "К оплате", "Toʻlov" },
            ["label.sample1"] = new[] { "Лепёшки, 5 шт", "Non, 5 ta" },
            ["label.sample2"] = new[] { "Самса с тыквой", "Qovoqli somsa" },
            ["label.sampleName"] = new[] { "Азиз", "Aziz" },

            // Serverdan keladigan xatolar
            ["err.bad_credentials"] = new[] { "Неверный телефон или пароль", "Telefon yoki parol notoʻgʻri" },
            ["err.rate_limited"] = new[] { "Слишком много попыток. Подождите 10 минут", "Juda koʻp urinish. 10 daqiqa kuting" },
            ["err.phone_invalid"] = new[] { "Номер в формате +998 XX XXX XX XX", "Raqam +998 XX XXX XX XX koʻrinishida" },
            ["err.discount_too_small"] = new[] { "Скидка меньше минимальной", "Chegirma eng kam miqdordan kichik" },
            ["err.price_invalid"] = new[] { "Цена со скидкой должна быть ниже обычной", "Chegirmali narx odatiydan past boʻlishi kerak" },
            ["err.window_invalid"] = new[] { "«До» должно быть позже «С»", "«Gacha» «Dan»dan keyin boʻlishi kerak" },
            ["err.window_past"] = new[] { "Это время уже прошло", "Bu vaqt allaqachon oʻtgan" },
            ["err.window_too_long"] = new[] { "Окно не длиннее суток", "Vaqt oraligʻi bir kundan oshmasin" },
            ["err.code_not_found"] = new[] { "Нет ожидающей брони с таким кодом", "Bunday kodli kutilayotgan bron yoʻq" },
            ["err.already_handled"] = new[] { "Бронь уже выдана или отменена", "Bron allaqachon berilgan yoki bekor qilingan" },
            ["err.reason_required"] = new[] { "Укажите причину", "Sababni koʻrsating" },
            ["err.bad_file"] = new[] { "Нужна картинка JPEG, PNG или WebP", "JPEG, PNG yoki WebP rasm kerak" },
            ["err.file_too_big"] = new[] { "Файл больше 5 МБ", "Fayl 5 MB dan katta" },
            ["err.validation"] = new[] { "Проверьте заполнение полей", "Maydonlarni tekshiring" },
            ["err.network"] = new[] { "Нет связи с сервером", "Server bilan aloqa yoʻq" },
            ["err.forbidden"] = new[] { "Нет доступа к этому разделу", "Bu boʻlimga kirish yoʻq" },
            ["err.offer_closed"] = new[] { "Снятый товар не редактируется", "Olib tashlangan tovar tahrirlanmaydi" },
            ["err.not_found"] = new[] { "Не найдено — возможно, уже удалено", "Topilmadi — ehtimol, allaqachon oʻchirilgan" },
            ["err.unauthorized"] = new[] { "Вход устарел — войдите снова", "Kirish muddati tugadi — qayta kiring" },
            ["err.schedule_days"] = new[] { "Выберите хотя бы один день недели", "Kamida bitta hafta kunini tanlang" },
            ["err.schedule_time"] = new[] { "Время в формате ЧЧ:ММ", "Vaqt SS:DD koʻrinishida" },
            ["err.schedule_publish"] = new[] { "Выставлять нужно раньше, чем закончится окно самовывоза", "Olib ketish oynasi tugashidan oldin chiqarish kerak" },
            ["err.schedule_limit"] = new[] { "Не больше 30 расписаний на заведение", "Bir muassasaga 30 tadan koʻp jadval boʻlmaydi" },
            ["err.schedule_done_today"] = new[] { "Сегодня по этому расписанию уже выставлено", "Bugun bu jadval boʻyicha allaqachon chiqarilgan" },
            ["err.venue_not_active"] = new[] { "Заведение пока не на витрине — товары появятся после проверки", "Muassasa hali vitrinada emas — tovarlar tekshiruvdan keyin chiqadi" },
            ["err.generic"] = new[] { "Что-то пошло не так", "Nimadir notoʻgʻri ketdi" },
        };
    }
}
