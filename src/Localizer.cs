/*
 * Translates Russian interface text into Sakha, English, Spanish or Chinese, using one static
 * table whose keys are the Russian strings themselves. Translate first looks for the whole text as
 * a key. If that fails, it scans the text from left to right and swaps in catalogued fragments,
 * trying the longest first. Text between fragments, such as numbers and names, is copied
 * unchanged. Fragment-built results are kept in a shared, lock-guarded cache keyed by language and
 * text, so repeated status lines skip the scan. Fragments is derived from Catalog during static
 * initialisation, which is why Catalog must be declared and filled before it.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WormWorld
{
    /// <summary>
    /// Stateless apart from its read-only tables and a bounded result cache, so callers need no
    /// instance and no setup call before Translate. Field initialisers run in textual order at type
    /// initialisation. Any exception in them, such as a duplicate catalog key, makes the whole type
    /// unusable for the rest of the process.
    /// </summary>
    public static class Localizer
    {
        /// <summary>
        /// Lists five language codes with "ru" in second place, while each Catalog value array has
        /// only four columns (sah, en, es, zh). Russian needs no column because the keys are
        /// already Russian. Index positions in this array therefore do not line up with column
        /// positions in Catalog; Translate maps codes to columns itself.
        /// </summary>
        public static readonly string[] Languages = { "sah", "ru", "en", "es", "zh" };
        /// <summary>
        /// Maps each Russian source string to its translations in the fixed column order Sakha,
        /// English, Spanish, Chinese, matching indices 0 to 3 chosen in Translate. Every value
        /// array must hold at least four entries, or Translate throws an index error for the
        /// missing column. Keys are compared ordinally, so case and trailing punctuation matter:
        /// "Сеть выключена" and "Сеть выключена." are separate entries. A duplicate key makes the
        /// collection initializer throw during type initialisation. Every key must be non-empty,
        /// because IsBoundary reads its first and last characters. Keys with leading or trailing
        /// spaces act as fragments that join numbers to labels.
        /// </summary>
        private static readonly Dictionary<string, string[]> Catalog = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "Мир", new[] { "Дойду", "World", "Mundo", "世界" } },
            { "Связь миров", new[] { "Дойдулар ситимэ", "World links", "Conectar mundos", "世界连接" } },
            { "ИИ и память", new[] { "ИИ уонна өй", "AI & memory", "IA y memoria", "AI与记忆" } },
            { "Установить", new[] { "Туруор", "Install", "Instalar", "安装" } },
            { "Пауза", new[] { "Тохтот", "Pause", "Pausa", "暂停" } },
            { "Пуск", new[] { "Саҕалаа", "Start", "Iniciar", "开始" } },
            { "Новый мир", new[] { "Саҥа дойду", "New world", "Nuevo mundo", "新世界" } },
            { "Рождение", new[] { "Төрөөһүн", "Birth", "Nacimiento", "繁殖" } },
            { "Скорость", new[] { "Түргэн", "Speed", "Velocidad", "速度" } },
            { "Дом", new[] { "Дьиэ", "House", "Casa", "房屋" } },
            { "Огород", new[] { "Оҕуруот", "Garden", "Huerto", "菜园" } },
            { "Купить Ө", new[] { "Ө атыылас", "Buy Ө", "Comprar Ө", "购买Ө" } },
            { "Продать Ө", new[] { "Ө атыылаа", "Sell Ө", "Vender Ө", "出售Ө" } },
            { "Лечение", new[] { "Эмтээһин", "Treatment", "Tratamiento", "治疗" } },
            { "Лечить", new[] { "Эмтээ", "Treat", "Tratar", "治疗" } },
            { "Общий мешок", new[] { "Уопсай харчы", "Common fund", "Fondo común", "公共基金" } },
            { "Пенсии", new[] { "Пенсиялар", "Pensions", "Pensiones", "养老金" } },
            { "Пенсионный фонд", new[] { "Пенсия пуондата", "Pension fund", "Fondo de pensiones", "养老基金" } },
            { "Интерфейс", new[] { "Интерфейс", "Interface", "Interfaz", "界面" } },
            { "Язык интерфейса", new[] { "Интерфейс тыла", "Interface language", "Idioma de interfaz", "界面语言" } },
            { "Создать новый мир? Текущее сохранение будет заменено.", new[] { "Саҥа дойду айыахха дуо? Билиҥҥи хараллааһын уларыйыа.", "Create a new world? The current save will be replaced.", "¿Crear un mundo nuevo? Se reemplazará la partida actual.", "创建新世界？当前存档将被替换。" } },
            { "Разрешить связь миров и обмен памяти", new[] { "Дойдулар ситимин уонна өй атастаһыытын көҥүллээ", "Enable world links and memory exchange", "Activar conexión e intercambio de memoria", "允许连接世界并交换记忆" } },
            { "Копировать приглашение", new[] { "Ыҥырыыны копиялаа", "Copy invitation", "Copiar invitación", "复制邀请" } },
            { "Обменяться памятью", new[] { "Өйү атастас", "Exchange memory", "Intercambiar memoria", "交换记忆" } },
            { "Подключить мир", new[] { "Дойдуну холбоо", "Connect world", "Conectar mundo", "连接世界" } },
            { "Копировать для Codex", new[] { "Codex иһин копиялаа", "Copy for Codex", "Copiar para Codex", "复制给Codex" } },
            { "Копировать для Claude Code", new[] { "Claude Code иһин копиялаа", "Copy for Claude Code", "Copiar para Claude Code", "复制给Claude Code" } },
            { "Открыть память", new[] { "Өйү арый", "Open memory", "Abrir memoria", "打开记忆" } },
            { "Открыть MCP-конфиги", new[] { "MCP конфигтарын арый", "Open MCP configs", "Abrir configuración MCP", "打开MCP配置" } },
            { "Подключить Codex", new[] { "Codex холбоо", "Connect Codex", "Conectar Codex", "连接Codex" } },
            { "Подключить Claude", new[] { "Claude холбоо", "Connect Claude", "Conectar Claude", "连接Claude" } },
            { "Связь включена · ключ нужен для обмена", new[] { "Ситим холбонно · атастаһыыга күлүүс наада", "Link enabled · exchange requires an invitation key", "Conexión activa · se necesita una clave", "连接已启用 · 交换需要密钥" } },
            { "Связь выключена. Включите её на обоих компьютерах.", new[] { "Ситим араарыллыбыт. Икки компьютерга ситими холбооҥ.", "Link disabled. Enable it on both computers.", "Conexión desactivada. Actívela en ambos equipos.", "连接已关闭。请在两台电脑上启用。" } },
            { "Связь выключена", new[] { "Ситим араарыллыбыт", "Link disabled", "Conexión desactivada", "连接已关闭" } },
            { "Адрес и ключ приглашения скопированы", new[] { "Ыҥырыы аадырыһа уонна күлүүһэ копияланна", "Invitation address and key copied", "Dirección y clave de invitación copiadas", "已复制邀请地址与密钥" } },
            { "Установка: подтвердите запрос Windows", new[] { "Туруоруу: Windows көрдөбүлүн бигэргэт", "Installation: approve the Windows prompt", "Instalación: confirme la solicitud de Windows", "安装：请确认Windows提示" } },
            { "Установка не завершена", new[] { "Туруоруу бүтүбэтэ", "Installation did not finish", "La instalación no terminó", "安装未完成" } },
            { "Подключение не завершилось за 15 секунд", new[] { "Холбоһуу 15 сөкүүндэҕэ бүтүбэтэ", "Connection did not finish within 15 seconds", "La conexión no terminó en 15 segundos", "连接未在15秒内完成" } },
            { "Подключение…", new[] { "Холбоһуу…", "Connecting…", "Conectando…", "正在连接…" } },
            { "ЦИФРОВАЯ ЖИЗНЬ · МАЛЕНЬКИЙ МИР БОЛЬШИХ ИДЕЙ", new[] { "ЦИФРОВОЙ ОЛОХ · УЛАХАН САНААЛАР КЫРА ДОЙДУЛАРА", "DIGITAL LIFE · A SMALL WORLD OF BIG IDEAS", "VIDA DIGITAL · UN MUNDO DE GRANDES IDEAS", "数字生命 · 小世界，大创意" } },
            { "ВАШ ЖИВОЙ МИР", new[] { "ЭҺИГИ ТЫННААХ ДОЙДУГУТ", "YOUR LIVING WORLD", "SU MUNDO VIVO", "你的生命世界" } },
            { "Нажмите на червячка · имена всегда над жителями", new[] { "Чиэрбэни баттаа · ааттара үөһэлэригэр көстөллөр", "Click a worm · names appear above every resident", "Pulse un gusano · los nombres aparecen encima", "点击虫虫 · 名字显示在居民上方" } },
            { "ЖИТЕЛЬ", new[] { "ОЛОРООЧЧУ", "RESIDENT", "HABITANTE", "居民" } },
            { "Радужный · ЛГБТ", new[] { "Кустук · ЛГБТ", "Rainbow · LGBT", "Arcoíris · LGBT", "彩虹 · LGBT" } },
            { "Женщина · розовый", new[] { "Дьахтар · розовай", "Female · pink", "Mujer · rosa", "女性 · 粉色" } },
            { "Мужчина · синий", new[] { "Эр киһи · күөх", "Male · blue", "Hombre · azul", "男性 · 蓝色" } },
            { "Убеждённый холостяк", new[] { "Холостой олоҕу талыбыт", "Committed bachelor", "Soltero por elección", "选择独身" } },
            { "Предпочтение: ", new[] { "Талбытын: ", "Preference: ", "Preferencia: ", "偏好：" } },
            { "женщины", new[] { "дьахтарлар", "women", "mujeres", "女性" } },
            { "мужчины", new[] { "эр дьон", "men", "hombres", "男性" } },
            { "любой партнёр", new[] { "ханнык баҕарар доҕор", "any partner", "cualquier pareja", "任何伴侣" } },
            { "без семьи", new[] { "ыала суох", "without a family", "sin familia", "无家庭" } },
            { "Мир опустел. Начните новый мир.", new[] { "Дойду кураанах. Саҥа дойдуну саҕалаа.", "The world is empty. Start a new world.", "El mundo está vacío. Cree un mundo nuevo.", "世界已空。请创建新世界。" } },
            { "БИРЖА Ө / ХАРЧЫ", new[] { "Ө / ХАРЧЫ БИРЖАТА", "Ө / KHARCHY EXCHANGE", "BOLSA Ө / JARCHY", "Ө / 哈尔奇交易所" } },
            { "Всего: 1 000 000 000 харчы", new[] { "Барыта: 1 000 000 000 харчы", "Total: 1,000,000,000 kharchy", "Total: 1.000.000.000 jarchy", "总额：1,000,000,000哈尔奇" } },
            { "РАЗГОВОРЫ · 5 ЯЗЫКОВ", new[] { "КЭПСЭТИИ · 5 ТЫЛ", "CONVERSATIONS · 5 LANGUAGES", "CHARLAS · 5 IDIOMAS", "对话 · 5种语言" } },
            { "Червячки скоро начнут общаться…", new[] { "Чиэрбэлэр сотору кэпсэтиэхтэрэ…", "The worms will start chatting soon…", "Los gusanos pronto empezarán a conversar…", "虫虫很快就会开始交谈…" } },
            { "Два жителя. Впереди — целая цивилизация.", new[] { "Икки олорооччу. Иннигэр — бүтүн цивилизация.", "Two residents. A whole civilization lies ahead.", "Dos habitantes. Toda una civilización por delante.", "两位居民，一整个文明的起点。" } },
            { "Миры рядом и далеко", new[] { "Чугас уонна ыраах дойдулар", "Worlds near and far", "Mundos cercanos y lejanos", "近处与远方的世界" } },
            { "Обнаружение в LAN · приглашения · обмен опытом и сообщениями", new[] { "LAN булуу · ыҥырыы · уопут уонна сурах атастаһыыта", "LAN discovery · invitations · experience and messages", "Detección LAN · invitaciones · experiencias y mensajes", "局域网发现 · 邀请 · 经验与消息交换" } },
            { "ПОДКЛЮЧИТЬ СОСЕДНИЙ МИР", new[] { "ЫАЛЛЫЫ ДОЙДУНУ ХОЛБОО", "CONNECT A NEIGHBORING WORLD", "CONECTAR UN MUNDO VECINO", "连接邻近世界" } },
            { "Адрес из приглашения (LAN / VPN / HTTPS)", new[] { "Ыҥырыы аадырыһа (LAN / VPN / HTTPS)", "Invitation address (LAN / VPN / HTTPS)", "Dirección de invitación (LAN / VPN / HTTPS)", "邀请地址（LAN / VPN / HTTPS）" } },
            { "Ключ приглашения второго мира", new[] { "Иккис дойду ыҥырыытын күлүүһэ", "Second world's invitation key", "Clave de invitación del segundo mundo", "另一个世界的邀请密钥" } },
            { "СОСЕДНИЕ МИРЫ", new[] { "ЫАЛЛЫЫ ДОЙДУЛАР", "NEIGHBORING WORLDS", "MUNDOS VECINOS", "邻近世界" } },
            { "Запустите вторую копию и включите связь.", new[] { "Иккис копияны арый уонна ситими холбоо.", "Launch the second copy and enable the link.", "Abra la segunda copia y active la conexión.", "启动另一个应用并启用连接。" } },
            { "Как связать два мира", new[] { "Икки дойдуну хайдах холбуурга", "How to link two worlds", "Cómo conectar dos mundos", "如何连接两个世界" } },
            { "1. Откройте приложение на каждом ПК и включите связь. Разрешите приложению доступ в частной сети Windows.", new[] { "1. Хас биирдии ПК-га программаны арыйыҥ уонна ситими холбооҥ. Windows тус ситимигэр көҥүл биэриҥ.", "1. Open the app on both PCs, enable links, and allow it through the Windows private-network firewall.", "1. Abra la aplicación en ambos equipos, active la conexión y permita el acceso a la red privada de Windows.", "1. 在两台电脑上启动应用并启用连接，允许应用访问Windows专用网络。" } },
            { "2. Скопируйте приглашение второго мира, введите его адрес и ключ. Для двустороннего обмена повторите наоборот.", new[] { "2. Иккис дойду ыҥырыытын копиялаан, аадырыһын уонна күлүүһүн киллэриҥ. Икки өттүттэн атастаһыыга хатылыаҥ.", "2. Copy the other world's invitation and enter its address and key. Repeat on the other PC for two-way exchange.", "2. Copie la invitación del otro mundo e introduzca su dirección y clave. Repita en el otro equipo para el intercambio bidireccional.", "2. 复制另一个世界的邀请，输入地址和密钥。双向交换需要在另一台电脑上重复操作。" } },
            { "3. Через интернет используйте личную VPN или свой HTTPS-адрес с проксированием на порт мира.", new[] { "3. Интернет нөҥүө тус VPN эбэтэр дойду португар проксилаах HTTPS-аадырыс туттуҥ.", "3. Over the internet, use a private VPN or your own HTTPS address proxied to the world's port.", "3. Por internet, use una VPN privada o una dirección HTTPS con proxy al puerto del mundo.", "3. 通过互联网连接时，请使用私人VPN，或将自己的HTTPS地址代理到世界端口。" } },
            { "Каждый мир хранит собственный миллиард харчы. Память соседей сохраняется отдельно в memory\\peers.", new[] { "Хас биирдии дойду бэйэтин миллиард харчытын тутар. Ыаллар өйдөрө memory\\peers иһигэр туспа хараллаллар.", "Each world has its own billion kharchy. Neighbor memories are stored separately in memory\\peers.", "Cada mundo tiene mil millones de jarchy. La memoria vecina se guarda aparte en memory\\peers.", "每个世界各有十亿哈尔奇。邻居记忆单独保存在memory\\peers中。" } },
            { "ИИ-агенты и память", new[] { "ИИ-агенттар уонна өй", "AI agents & memory", "Agentes IA y memoria", "AI代理与记忆" } },
            { "Приложение создаёт локальный API-ключ и готовые MCP-конфигурации при первом запуске.", new[] { "Программа маҥнайгы аһыллыытыгар локальнай API-күлүүһү уонна бэлэм MCP-конфигтары айар.", "The app creates a local API key and ready MCP configs on first launch.", "La aplicación crea una clave API local y configuraciones MCP al iniciarse por primera vez.", "应用首次启动时会生成本地API密钥和可用的MCP配置。" } },
            { "Адаптация — обучение выбору действий внутри мира. Реплики встроенных жителей — шаблонные; агент может писать свои.", new[] { "Адаптация — дойду иһигэр дьайыыны таларга үөрэнии. Олорооччулар этиилара бэлэм халыыптаах; агент бэйэтин этиигин суруйуон сөп.", "Adaptation learns action choices within the world. Built-in dialogue uses templates; an agent can write its own.", "La adaptación aprende a elegir acciones. El diálogo integrado usa plantillas; un agente puede escribir el suyo.", "适应是学习世界内的行动选择。内置对话使用模板，代理可以编写自己的对话。" } },
            { "Этот мир уже открыт. Используйте существующее окно.", new[] { "Бу дойду аһыллыбыт. Баар түннүгү туттуҥ.", "This world is already open. Use its existing window.", "Este mundo ya está abierto. Use la ventana existente.", "此世界已打开。请使用现有窗口。" } },
            { "Добро пожаловать в мир червячков", new[] { "Чиэрбэлэр дойдуларыгар нөрүөн нөрүө!", "Welcome to the worms' world", "Bienvenido al mundo de los gusanos", "欢迎来到虫虫世界" } },
            { "Память загружена · добро пожаловать домой", new[] { "Өй хачайданна · дьиэҕэр нөрүөн нөрүө!", "Memory loaded · welcome home", "Memoria cargada · bienvenido a casa", "记忆已加载 · 欢迎回家" } },
            { "Повреждённое сохранение сохранено отдельно", new[] { "Алдьаммыт хараллааһын туспа харалланна", "Damaged save preserved separately", "Partida dañada conservada por separado", "损坏的存档已单独保存" } },
            { "Получена память соседнего мира", new[] { "Ыаллыы дойду өйө кэллэ", "Neighboring world memory received", "Memoria del mundo vecino recibida", "已收到邻近世界的记忆" } },
            { "Неверная память мира", new[] { "Дойду өйө сыыһа", "Invalid world memory", "Memoria de mundo no válida", "世界记忆无效" } },
            { "Ожидается объект memory", new[] { "memory объект наада", "A memory object is required", "Se requiere un objeto memory", "需要memory对象" } },
            { "Память слишком большая", new[] { "Өй ыарахан", "Memory is too large", "Memoria demasiado grande", "记忆太大" } },
            { "Лимит памяти соседей: 32 мира", new[] { "Ыаллар өйдөрүн лимитэ: 32 дойду", "Neighbor memory limit: 32 worlds", "Límite de memoria vecina: 32 mundos", "邻居记忆上限：32个世界" } },
            { "Сеть выключена", new[] { "Ситим араарыллыбыт", "Network disabled", "Red desactivada", "网络已关闭" } },
            { "Сеть выключена.", new[] { "Ситим араарыллыбыт.", "Network disabled.", "Red desactivada.", "网络已关闭。" } },
            { "Подключён", new[] { "Холбонно", "Connected", "Conectado", "已连接" } },
            { "Обнаружен в локальной сети; нужен ключ приглашения", new[] { "Локальнай ситимҥэ көстөннө; ыҥырыы күлүүһэ наада", "Found on LAN; invitation key required", "Detectado en LAN; se necesita una clave", "局域网中已发现；需要邀请密钥" } },
            { "Недоступен; повторное подключение", new[] { "Тиийэр кыах суох; хат холбоһуу", "Unavailable; reconnecting", "No disponible; reconectando", "不可用；正在重连" } },
            { "Сначала включите сеть.", new[] { "Маҥнай ситими холбооҥ.", "Enable networking first.", "Primero active la red.", "请先启用网络。" } },
            { "Ключ приглашения должен содержать 43 символа.", new[] { "Ыҥырыы күлүүһэ 43 бэлиэлээх буолуохтаах.", "Invitation key must contain 43 characters.", "La clave debe contener 43 caracteres.", "邀请密钥必须包含43个字符。" } },
            { "У приложения несовместимый протокол.", new[] { "Программа протокола сөп түбэспэт.", "The app uses an incompatible protocol.", "La aplicación usa un protocolo incompatible.", "应用使用不兼容的协议。" } },
            { "Это адрес вашего мира. Укажите другое приложение.", new[] { "Бу эһиги дойдугут аадырыһа. Атын программаны көрдөрүҥ.", "This is your own world. Enter another app's address.", "Es su propio mundo. Introduzca la dirección de otra aplicación.", "这是你自己的世界。请输入另一应用的地址。" } },
            { "Достигнут предел в 32 соседних мира.", new[] { "32 ыаллыы дойду лимитэ туолла.", "The limit of 32 neighboring worlds is reached.", "Se alcanzó el límite de 32 mundos vecinos.", "已达到32个邻近世界的上限。" } },
            { "Мир подключён. Состояние обновляется каждые 4 секунды.", new[] { "Дойду холбонно. Туруга хас 4 сөкүүндэ аайы саҥардыллар.", "World connected. State refreshes every 4 seconds.", "Mundo conectado. Se actualiza cada 4 segundos.", "世界已连接。状态每4秒更新。" } },
            { "Неверный ключ приглашения.", new[] { "Ыҥырыы күлүүһэ сыыһа.", "Invalid invitation key.", "Clave de invitación incorrecta.", "邀请密钥错误。" } },
            { "Мир недоступен. Проверьте адрес, включение сети и разрешение брандмауэра.", new[] { "Дойдуга тиийэр кыах суох. Аадырыһы, ситими уонна брандмауэр көҥүлүн бэрэбиэркэлээҥ.", "World unavailable. Check its address, networking and firewall permission.", "Mundo no disponible. Revise la dirección, la red y el permiso del cortafuegos.", "世界不可用。请检查地址、网络和防火墙权限。" } },
            { "Не удалось подключить мир.", new[] { "Дойду холбоммото.", "Could not connect the world.", "No se pudo conectar el mundo.", "无法连接世界。" } },
            { "Нет подключённых миров.", new[] { "Холбоммут дойдулар суох.", "No worlds are connected.", "No hay mundos conectados.", "没有已连接的世界。" } },
            { "Нужен адрес http://локальный-IP:порт или https://ваш-домен.", new[] { "http://локальнай-IP:порт эбэтэр https://эһиги-домен аадырыс наада.", "Use http://local-IP:port or https://your-domain.", "Use http://IP-local:puerto o https://su-dominio.", "请使用http://本地IP:端口或https://你的域名。" } },
            { "Через интернет используйте HTTPS; HTTP доступен только по локальному IP.", new[] { "Интернет нөҥүө HTTPS туттуҥ; HTTP локальнай IP иһин эрэ.", "Use HTTPS over the internet; HTTP is only for local IPs.", "Use HTTPS por internet; HTTP solo admite IP locales.", "互联网连接请使用HTTPS；HTTP仅允许本地IP。" } },
            { "Укажите язык ru/en/es/sah/zh и сообщение длиной до 500 символов.", new[] { "ru/en/es/sah/zh тылы уонна 500 бэлиэҕэ диэри сурук киллэр.", "Choose ru/en/es/sah/zh and a message up to 500 characters.", "Elija ru/en/es/sah/zh y un mensaje de hasta 500 caracteres.", "请选择ru/en/es/sah/zh，并输入不超过500个字符的消息。" } },
            { "Память слишком большая для обмена (предел 512 КБ).", new[] { "Өй атастаһыыга ыарахан (лимит 512 КБ).", "Memory is too large to exchange (512 KB limit).", "Memoria demasiado grande para intercambiar (límite 512 KB).", "记忆太大，无法交换（上限512KB）。" } },
            { "Достигнут максимальный уровень постройки.", new[] { "Тутуу улахан таһыма туолла.", "Maximum building level reached.", "Nivel máximo de construcción alcanzado.", "建筑已达到最高等级。" } },
            { "Для постройки нужны еда и харчы.", new[] { "Тутууга ас уонна харчы наада.", "Building requires food and kharchy.", "Se necesita comida y jarchy para construir.", "建造需要食物与哈尔奇。" } },
            { "Недостаточно харчы для покупки Ө.", new[] { "Ө атыылаһыыга харчы тиийбэт.", "Not enough kharchy to buy Ө.", "No hay suficiente jarchy para comprar Ө.", "没有足够的哈尔奇购买Ө。" } },
            { "Недостаточно токенов Ө.", new[] { "Ө токеннар тиийбэттэр.", "Not enough Ө tokens.", "No hay suficientes tokens Ө.", "Ө代币不足。" } },
            { "Недостаточно токенов в обменнике.", new[] { "Обменниктан токен тиийбэт.", "Not enough tokens in the exchange.", "No hay suficientes tokens en el cambio.", "兑换池中的代币不足。" } },
            { "Некорректное количество токенов.", new[] { "Токен ахсаана сыыһа.", "Invalid token amount.", "Cantidad de tokens no válida.", "代币数量无效。" } },
            { "Продавец и покупатель должны быть разными.", new[] { "Атыылааччы уонна атыылаһааччы араас буолуохтаахтар.", "Buyer and seller must be different.", "Comprador y vendedor deben ser distintos.", "买方与卖方必须不同。" } },
            { "У продавца недостаточно еды.", new[] { "Атыылааччы аһа тиийбэт.", "The seller has insufficient food.", "El vendedor no tiene suficiente comida.", "卖方食物不足。" } },
            { "Склад покупателя заполнен.", new[] { "Атыылаһааччы склада туолла.", "The buyer's storage is full.", "El almacén del comprador está lleno.", "买方仓库已满。" } },
            { "У покупателя недостаточно харчы.", new[] { "Атыылаһааччы харчыта тиийбэт.", "The buyer has insufficient kharchy.", "El comprador no tiene suficiente jarchy.", "买方哈尔奇不足。" } },
            { "Червячок с таким id не найден.", new[] { "Маннык id-лаах чиэрбэ булуллубата.", "No worm has that id.", "No se encontró un gusano con ese id.", "未找到具有此id的虫虫。" } },
            { "Укажите команду.", new[] { "Команданы киллэр.", "Specify a command.", "Indique un comando.", "请指定命令。" } },
            { "Укажите x и y вместе.", new[] { "x уонна y бииргэ киллэр.", "Specify x and y together.", "Indique x e y juntos.", "请同时指定x和y。" } },
            { "Нужна соседняя взрослая совместимая пара без недавних родов, энергия и свободное место.", new[] { "Чугас, сөп түбэһэр улахан икки чиэрбэ, энергия уонна иллэҥ сир наада; саҥа төрөөбүт буолуо суохтаах.", "Requires nearby compatible adults without a recent litter, energy and free space.", "Se requieren dos adultos compatibles cercanos, sin parto reciente, energía y espacio.", "需要相邻且相容的成年虫虫、足够能量与空位，且近期没有产仔。" } },
            { "Перемещение возможно только в соседнюю клетку.", new[] { "Чугас клеткаҕа эрэ көһүөххэ сөп.", "Movement is only allowed to an adjacent cell.", "Solo se puede mover a una celda adyacente.", "只能移动到相邻格子。" } },
            { "Клетка занята.", new[] { "Клеткаҕа олорооччу баар.", "The cell is occupied.", "La celda está ocupada.", "格子已被占用。" } },
            { "Неизвестная команда.", new[] { "Биллибэт команда.", "Unknown command.", "Comando desconocido.", "未知命令。" } },
            { "Языки: ru, en, es, sah, zh.", new[] { "Тыллар: ru, en, es, sah, zh.", "Languages: ru, en, es, sah, zh.", "Idiomas: ru, en, es, sah, zh.", "语言：ru、en、es、sah、zh。" } },
            { "Нет памяти соседнего мира.", new[] { "Ыаллыы дойду өйө суох.", "No neighboring world memory.", "No hay memoria del mundo vecino.", "没有邻近世界的记忆。" } },
            { "Память должна содержать список worms.", new[] { "Өй worms испииһэгин тутуохтаах.", "Memory must contain a worms list.", "La memoria debe contener una lista worms.", "记忆必须包含worms列表。" } },
            { "Нарушен баланс банка.", new[] { "Баан баланса кэһиллибит.", "Bank balance is inconsistent.", "El balance del banco es incoherente.", "银行余额不一致。" } },
            { "Денежная масса должна равняться одному миллиарду харчы.", new[] { "Харчы уопсай ахсаана биир миллиард буолуохтаах.", "Money supply must equal one billion kharchy.", "La oferta monetaria debe ser de mil millones de jarchy.", "货币总量必须等于十亿哈尔奇。" } },
            { "Общее количество Ө должно равняться одному миллиону.", new[] { "Ө уопсай ахсаана биир мөлүйүөн буолуохтаах.", "Total Ө supply must equal one million.", "La oferta total de Ө debe ser de un millón.", "Ө总量必须等于一百万。" } },
            { "Авторизация: Bearer <ключ из api-token.txt>", new[] { "Авторизация: Bearer <api-token.txt күлүүһэ>", "Authorization: Bearer <key from api-token.txt>", "Autorización: Bearer <clave de api-token.txt>", "认证：Bearer <api-token.txt中的密钥>" } },
            { "MCP: это же приложение в режиме --mcp. Окно мира должно быть открыто.", new[] { "MCP: бу программа --mcp режимигэр. Дойду түннүгэ аһаҕас буолуохтаах.", "MCP: this same app in --mcp mode. Keep the world window open.", "MCP: esta aplicación en modo --mcp. Mantenga abierta la ventana del mundo.", "MCP：同一应用的--mcp模式。请保持世界窗口打开。" } },
            { "Ключи не входят в память, которую получают соседние миры.", new[] { "Күлүүстэр ыаллыы дойдулар ылар өйдөрүгэр киирбэттэр.", "Keys are excluded from memory sent to neighbors.", "Las claves no se incluyen en la memoria enviada a los vecinos.", "发送给邻居的记忆不包含密钥。" } },
            { "После закрытия этого сообщения откроется установленный мир.", new[] { "Бу сураҕы сабаргытыгар туруоруллубут дойду аһыллыа.", "The installed world opens after you close this message.", "El mundo instalado se abrirá al cerrar este mensaje.", "关闭此消息后将打开已安装的世界。" } },
            { "<IP этого ПК>", new[] { "<бу ПК IP-а>", "<this PC's IP>", "<IP de este equipo>", "<此电脑的IP>" } },
            { "Локальный API: ", new[] { "Локальнай API: ", "Local API: ", "API local: ", "本地API：" } },
            { "Конфиги: ", new[] { "Конфигтар: ", "Configs: ", "Configuraciones: ", "配置：" } },
            { "Память: ", new[] { "Өй: ", "Memory: ", "Memoria: ", "记忆：" } },
            { "Ваш адрес: ", new[] { "Эһиги аадырыскыт: ", "Your address: ", "Su dirección: ", "你的地址：" } },
            { "Команда для ", new[] { "Команда: ", "Command for ", "Comando para ", "命令已为" } },
            { " скопирована", new[] { " копияланна", " copied", " copiado", "复制" } },
            { "Установка: ", new[] { "Туруоруу: ", "Installation: ", "Instalación: ", "安装：" } },
            { "Ошибка подключения: ", new[] { "Холбоһуу сыыһата: ", "Connection error: ", "Error de conexión: ", "连接错误：" } },
            { "MCP добавлен в ", new[] { "MCP эбилиннэ: ", "MCP added to ", "MCP añadido a ", "MCP已添加至" } },
            { ". Откройте новый сеанс агента.", new[] { ". Агент саҥа сеансын арый.", ". Open a new agent session.", ". Abra una sesión nueva del agente.", "。请打开新的代理会话。" } },
            { "Ошибка: ", new[] { "Сыыһа: ", "Error: ", "Error: ", "错误：" } },
            { " — ошибка", new[] { " — сыыһа", " — error", " — error", " — 错误" } },
            { "Установлено в:", new[] { "Туруоруллубут сирэ:", "Installed in:", "Instalado en:", "安装位置：" } },
            { "Мир продолжил жизнь за время отсутствия · ", new[] { "Дойду эһиги суох кэмҥитигэр олордо · ", "World progressed while you were away · ", "El mundo avanzó durante su ausencia · ", "世界在你离开时继续运行 · " } },
            { " шагов", new[] { " хаамыы", " steps", " pasos", " 步" } },
            { "Команда: ", new[] { "Команда: ", "Command: ", "Comando: ", "命令：" } },
            { "Доставлено соседним мирам: ", new[] { "Ыаллыы дойдуларга тиэрдиллибит: ", "Delivered to neighboring worlds: ", "Entregado a mundos vecinos: ", "已送达邻近世界：" } },
            { "Память передана мирам: ", new[] { "Өй дойдуларга бэриллибит: ", "Memory sent to worlds: ", "Memoria enviada a mundos: ", "记忆已发送至世界：" } },
            { " жителей", new[] { " олорооччу", " residents", " habitantes", " 位居民" } },
            { "Поколение ", new[] { "Көлүөнэ ", "Generation ", "Generación ", "世代 " } },
            { "Рождений ", new[] { "Төрөөбүт ", "Births ", "Nacimientos ", "出生 " } },
            { "Сделок ", new[] { "Атастаһыы ", "Trades ", "Operaciones ", "交易 " } },
            { "Шаг ", new[] { "Хаамыы ", "Step ", "Paso ", "步数 " } },
            { "Возраст ", new[] { "Сааһа ", "Age ", "Edad ", "年龄 " } },
            { "/30 дней · энергия ", new[] { "/30 күн · энергия ", "/30 days · energy ", "/30 días · energía ", "/30天 · 能量 " } },
            { "Домов ", new[] { "Дьиэ ", "Houses ", "Casas ", "房屋 " } },
            { " · огородов ", new[] { " · оҕуруот ", " · gardens ", " · huertos ", " · 菜园 " } },
            { " · виртуальный рынок", new[] { " · виртуальнай рынок", " · virtual market", " · mercado virtual", " · 虚拟市场" } },
            { "Дом ", new[] { "Дьиэ ", "House ", "Casa ", "房屋 " } },
            { " · огород ", new[] { " · оҕуруот ", " · garden ", " · huerto ", " · 菜园 " } },
            { " · урожай ", new[] { " · үүнүү ", " · harvest ", " · cosecha ", " · 收获 " } },
            { " · сосед", new[] { " · ыал", " · neighbor", " · vecino", " · 邻居" } },
            { " из ", new[] { " / ", " of ", " de ", " / " } },
            { " харчы", new[] { " харчы", " kharchy", " jarchy", " 哈尔奇" } },
            { "Здоровье", new[] { "Доруобуйа", "Health", "Salud", "健康" } },
            { "Болезнь", new[] { "Ыарыы", "Illness", "Enfermedad", "疾病" } },
            { "Здоров", new[] { "Доруобай", "Healthy", "Sano", "健康" } },
            { "Болен", new[] { "Ыалдьар", "Ill", "Enfermo", "生病" } },
            { "Поддержка", new[] { "Көмө", "Support", "Ayuda", "援助" } },
            { "Лечиться", new[] { "Эмтэн", "Get treatment", "Recibir tratamiento", "接受治疗" } },
            { "Внести в фонд", new[] { "Пуондаҕа уур", "Contribute to fund", "Aportar al fondo", "向基金捐款" } },
            { "Пожертвовать", new[] { "Көмө биэр", "Donate", "Donar", "捐款" } },
            { "Общий фонд", new[] { "Уопсай пуонда", "Common fund", "Fondo común", "公共基金" } },
            { "Пенсионеры", new[] { "Пенсионердар", "Pensioners", "Pensionistas", "退休者" } },
            { "Налоги", new[] { "Нолуоктар", "Taxes", "Impuestos", "税收" } },
            { "Налог", new[] { "Нолуок", "Tax", "Impuesto", "税" } },
            { "Пенсия", new[] { "Пенсия", "Pension", "Pensión", "养老金" } },
            { "Больных", new[] { "Ыалдьар", "Ill residents", "Enfermos", "病患" } },
            { "Общий мешок харчы", new[] { "Уопсай харчы пуондата", "Common kharchy fund", "Fondo común de jarchy", "哈尔奇公共基金" } },
            { "Смертей", new[] { "Өлбүт", "Deaths", "Muertes", "死亡" } },
            { "Урожай", new[] { "Үүнүү", "Harvest", "Cosecha", "收获" } },
            { "Энергия", new[] { "Энергия", "Energy", "Energía", "能量" } },
            { "Английский", new[] { "Ааҥыл тыла", "English", "Inglés", "英语" } },
            { "Русский", new[] { "Нуучча тыла", "Russian", "Ruso", "俄语" } },
            { "Якутский", new[] { "Саха тыла", "Sakha", "Sajá", "萨哈语" } },
            { "Испанский", new[] { "Испания тыла", "Spanish", "Español", "西班牙语" } },
            { "Китайский", new[] { "Кытай тыла", "Chinese", "Chino", "中文" } },
            { "Министерство развития", new[] { "Сайдыы министерствота", "Development ministry", "Ministerio de desarrollo", "发展部" } },
            { "МИНИСТЕРСТВО РАЗВИТИЯ", new[] { "САЙДЫЫ МИНИСТЕРСТВОТА", "DEVELOPMENT MINISTRY", "MINISTERIO DE DESARROLLO", "发展部" } },
            { "Бюджет: 57 000 харчы в день", new[] { "Бүддьүөт: күн аайы 57 000 харчы", "Budget: 57,000 kharchy per day", "Presupuesto: 57.000 jarchy al día", "预算：每天57,000哈尔奇" } },
            { "Баланс министерства", new[] { "Министерство баланса", "Ministry balance", "Balance del ministerio", "部门余额" } },
            { "Ожидает финансирования", new[] { "Харчы көрүллэрин күүтэр", "Awaiting funding", "A la espera de fondos", "等待拨款" } },
            { "Министерство связывает миры по приглашениям", new[] { "Министерство дойдулары ыҥырыынан холбуур", "The ministry links worlds through invitations", "El ministerio conecta mundos mediante invitaciones", "部门通过邀请连接世界" } },
            { "Налог: 25% от выручки", new[] { "Нолуок: киирэр харчыттан 25%", "Tax: 25% of revenue", "Impuesto: 25% de los ingresos", "税率：收入的25%" } },
            { "Развитие территории", new[] { "Сир сайдыыта", "Territory development", "Desarrollo territorial", "领地发展" } },
            { "Украшения", new[] { "Кэргэтиилэр", "Decorations", "Decoraciones", "装饰" } },
            { "Поддержка курса Ө", new[] { "Ө курсун өйөөһүн", "Ө price support", "Apoyo al precio de Ө", "Ө汇率支持" } },
            { "здоровье", new[] { "доруобуйа", "health", "salud", "健康" } },
            { "бюджет", new[] { "бүддьүөт", "budget", "presupuesto", "预算" } },
            { "Бюджет", new[] { "Бүддьүөт", "Budget", "Presupuesto", "预算" } },
            { "Налог: ", new[] { "Нолуок: ", "Tax: ", "Impuesto: ", "税率：" } },
            { "Пенсии: ", new[] { "Пенсиялар: ", "Pensions: ", "Pensiones: ", "养老金：" } },
            { "В фонд: ", new[] { "Пуондаҕа: ", "To fund: ", "Al fondo: ", "基金入账：" } },
            { "Министерство", new[] { "Министерство", "Ministry", "Ministerio", "部门" } },
            { "Курс Ө", new[] { "Ө курса", "Ө price", "Precio de Ө", "Ө汇率" } },
            { "Действия: ", new[] { "Дьайыылар: ", "Actions: ", "Acciones: ", "行动：" } },
            { "Некорректное сохранение мира.", new[] { "Дойду хараллааһына сыыһа.", "Invalid world save.", "Partida del mundo no válida.", "世界存档无效。" } },
            { "Неподдерживаемая версия мира.", new[] { "Дойду версията өйөммөт.", "Unsupported world version.", "Versión de mundo no compatible.", "不支持此世界版本。" } },
            { "Некорректная идентификация мира.", new[] { "Дойду идентификацията сыыһа.", "Invalid world identity.", "Identidad de mundo no válida.", "世界标识无效。" } },
            { "Некорректная популяция.", new[] { "Олорооччулар ахсааннара сыыһа.", "Invalid population.", "Población no válida.", "种群无效。" } },
            { "Некорректные параметры мира.", new[] { "Дойду параметрдара сыыһа.", "Invalid world parameters.", "Parámetros de mundo no válidos.", "世界参数无效。" } },
            { "Некорректная карта еды.", new[] { "Ас картата сыыһа.", "Invalid food map.", "Mapa de comida no válido.", "食物地图无效。" } },
            { "Некорректные ресурсы.", new[] { "Ресурсалар сыыһалар.", "Invalid resources.", "Recursos no válidos.", "资源无效。" } },
            { "Некорректные координаты или id червячка.", new[] { "Чиэрбэ координаттара эбэтэр id-а сыыһалар.", "Invalid worm coordinates or id.", "Coordenadas o id de gusano no válidos.", "虫虫坐标或id无效。" } },
            { "Некорректные свойства червячка.", new[] { "Чиэрбэ свойстволара сыыһалар.", "Invalid worm properties.", "Propiedades de gusano no válidas.", "虫虫属性无效。" } },
            { "Некорректная политика обучения.", new[] { "Үөрэнии политиката сыыһа.", "Invalid learning policy.", "Política de aprendizaje no válida.", "学习策略无效。" } },
            { "Некорректный журнал мира.", new[] { "Дойду журнала сыыһа.", "Invalid world log.", "Registro de mundo no válido.", "世界日志无效。" } },
            { "Некорректное событие.", new[] { "Түбэлтэ сыыһа.", "Invalid event.", "Evento no válido.", "事件无效。" } },
            { "Некорректный чат.", new[] { "Чат сыыһа.", "Invalid chat.", "Chat no válido.", "聊天无效。" } },
            { "Некорректное сообщение.", new[] { "Сурук сыыһа.", "Invalid message.", "Mensaje no válido.", "消息无效。" } },
            { "Некорректная история курса.", new[] { "Курс историятын сыыһата.", "Invalid price history.", "Historial de precio no válido.", "汇率历史无效。" } },
            { "Некорректный курс.", new[] { "Курс сыыһа.", "Invalid price.", "Precio no válido.", "汇率无效。" } },
            { "Некорректный резерв обменника.", new[] { "Обменник резерва сыыһа.", "Invalid exchange reserve.", "Reserva de cambio no válida.", "兑换池储备无效。" } },
            { "Нарушен баланс червячка.", new[] { "Чиэрбэ баланса кэһиллибит.", "Worm balance is inconsistent.", "El balance del gusano es incoherente.", "虫虫余额不一致。" } },
            { "Некорректный баланс Ө.", new[] { "Ө баланса сыыһа.", "Invalid Ө balance.", "Balance de Ө no válido.", "Ө余额无效。" } },
            { "Некорректный параметр ", new[] { "Параметр сыыһа: ", "Invalid parameter ", "Parámetro no válido ", "无效参数 " } },
            { "Слишком длинный параметр ", new[] { "Параметр уһун: ", "Parameter is too long: ", "Parámetro demasiado largo: ", "参数过长：" } },
            { "Недопустимый символ в параметре ", new[] { "Параметрга көҥүллэммэт бэлиэ: ", "Invalid character in parameter ", "Carácter no válido en parámetro ", "参数中存在非法字符 " } },
            { "Укажите параметр ", new[] { "Параметры киллэр: ", "Specify parameter ", "Indique el parámetro ", "请指定参数 " } },
            { "Параметр ", new[] { "Параметр ", "Parameter ", "Parámetro ", "参数 " } },
            { " должен быть целым числом.", new[] { " бүтүн ахсаан буолуохтаах.", " must be an integer.", " debe ser un entero.", " 必须是整数。" } },
            { " вне допустимого диапазона.", new[] { " көҥүллэммит диапазонтан таһынан.", " is outside the allowed range.", " está fuera del rango permitido.", " 超出允许范围。" } },
            { "Все порты приложения заняты. Закройте лишние экземпляры и повторите.", new[] { "Программа порттара бары дьарыктаахтар. Ордук копиялары сап уонна хат холобургу.", "All app ports are busy. Close extra copies and retry.", "Todos los puertos están ocupados. Cierre las copias adicionales y reintente.", "所有应用端口都已占用。请关闭多余副本并重试。" } },
            { "Установлено", new[] { "Туруоруллубут", "Installed", "Instalado", "已安装" } },
            { "Гость", new[] { "Ыалдьыт", "Guest", "Invitado", "访客" } },
            { "/30 дней · здоровье ", new[] { "/30 күн · доруобуйа ", "/30 days · health ", "/30 días · salud ", "/30天 · 健康 " } },
            { " · налог 25%", new[] { " · нолуок 25%", " · tax 25%", " · impuesto 25%", " · 税率25%" } },
            { " в день", new[] { " күн аайы", " per day", " al día", " 每天" } },
            { "Саха тыла", new[] { "Саха тыла", "Sakha", "Sajá", "萨哈语" } },
            { "Министерство психологии", new[] { "Психология министерствота", "Psychology ministry", "Ministerio de psicología", "心理部" } },
            { "Министерство ментального здоровья", new[] { "Санаа доруобуйатын министерствота", "Mental health ministry", "Ministerio de salud mental", "心理健康部" } },
            { "Министерство защиты", new[] { "Көмүскэл министерствота", "Protection ministry", "Ministerio de protección", "防护部" } },
            { "МИНИСТЕРСТВО ПСИХОЛОГИИ", new[] { "ПСИХОЛОГИЯ МИНИСТЕРСТВОТА", "PSYCHOLOGY MINISTRY", "MINISTERIO DE PSICOLOGÍA", "心理部" } },
            { "МИНИСТЕРСТВО ЗАЩИТЫ", new[] { "КӨМҮСКЭЛ МИНИСТЕРСТВОТА", "PROTECTION MINISTRY", "MINISTERIO DE PROTECCIÓN", "防护部" } },
            { "Психолог", new[] { "Психолог", "Psychologist", "Psicólogo", "心理师" } },
            { "психолог", new[] { "психолог", "psychologist", "psicólogo", "心理师" } },
            { "Работник", new[] { "Үлэһит", "Worker", "Trabajador", "工作者" } },
            { "работник", new[] { "үлэһит", "worker", "trabajador", "工作者" } },
            { "Роль: ", new[] { "Оруола: ", "Role: ", "Rol: ", "角色：" } },
            { "Стресс", new[] { "Санаа ыксааһыны", "Stress", "Estrés", "压力" } },
            { "стресс", new[] { "санаа ыксааһыны", "stress", "estrés", "压力" } },
            { "Конфликты", new[] { "Ситэһии", "Conflicts", "Conflictos", "冲突" } },
            { "конфликты", new[] { "ситэһии", "conflicts", "conflictos", "冲突" } },
            { "Угрозы", new[] { "Куттал", "Threats", "Amenazas", "威胁" } },
            { "угрозы", new[] { "куттал", "threats", "amenazas", "威胁" } },
            { "Защита", new[] { "Көмүскэл", "Protection", "Protección", "防护" } },
            { "защита", new[] { "көмүскэл", "protection", "protección", "防护" } },
            { "Купить К", new[] { "К атыылас", "Buy K", "Comprar K", "购买K" } },
            { "Продать К", new[] { "К атыылаа", "Sell K", "Vender K", "出售K" } },
            { "Купить Көмүскэл", new[] { "Көмүскэл атыылас", "Buy Көмүскэл", "Comprar Көмүскэл", "购买Көмүскэл" } },
            { "Продать Көмүскэл", new[] { "Көмүскэл атыылаа", "Sell Көмүскэл", "Vender Көмүскэл", "出售Көмүскэл" } },
            { "Сеанс мира", new[] { "Эйэ кэпсэтии", "Peace session", "Sesión de paz", "和平会谈" } },
            { "Психологическая помощь", new[] { "Санааҕа көмө", "Psychological support", "Apoyo psicológico", "心理支持" } },
            { "Защитить мир", new[] { "Дойдуну көмүскээ", "Protect world", "Proteger mundo", "保护世界" } },
            { "Игровая угроза", new[] { "Оонньуу куттала", "Simulated threat", "Amenaza simulada", "模拟威胁" } },
            { "Учения", new[] { "Үөрэнии", "Exercise", "Ejercicio", "演练" } },
            { "Бюджет: 38 000 харчы в день", new[] { "Бүддьүөт: күн аайы 38 000 харчы", "Budget: 38,000 kharchy per day", "Presupuesto: 38.000 jarchy al día", "预算：每天38,000哈尔奇" } },
            { "Бюджет: 10 000–800 000 харчы в день", new[] { "Бүддьүөт: күн аайы 10 000–800 000 харчы", "Budget: 10,000–800,000 kharchy per day", "Presupuesto: 10.000–800.000 jarchy al día", "预算：每天10,000–800,000哈尔奇" } },
            { "Мирная сессия", new[] { "Эйэ кэпсэтии", "Peace session", "Sesión de paz", "和平会谈" } },
            { "Сеансы: ", new[] { "Кэпсэтии: ", "Sessions: ", "Sesiones: ", "会谈次数：" } },
            { "Защитных событий: ", new[] { "Көмүскэл түбэлтэлэрэ: ", "Protection events: ", "Eventos de protección: ", "防护次数：" } },
            { "Баланс: ", new[] { "Баланс: ", "Balance: ", "Saldo: ", "余额：" } },
            { "Нужен житель-психолог.", new[] { "Психолог-олорооччу наада.", "A resident psychologist is required.", "Se requiere un habitante psicólogo.", "需要心理师居民。" } },
            { "Министерству психологии нужно 10 харчы.", new[] { "Психология министерствотыгар 10 харчы наада.", "The psychology ministry needs 10 kharchy.", "El ministerio de psicología necesita 10 jarchy.", "心理部需要10哈尔奇。" } },
            { "Недостаточно Көмүскэл в обменнике.", new[] { "Обменник Көмүскэлэ тиийбэт.", "Not enough Көмүскэл in the exchange.", "No hay suficiente Көмүскэл en el cambio.", "兑换池中的Көмүскэл不足。" } },
            { "Некорректное количество Көмүскэл.", new[] { "Көмүскэл ахсаана сыыһа.", "Invalid Көмүскэл amount.", "Cantidad de Көмүскэл no válida.", "Көмүскэл数量无效。" } },
            { "Министерству защиты недостаточно харчы.", new[] { "Көмүскэл министерствотын харчыта тиийбэт.", "The protection ministry has insufficient kharchy.", "El ministerio de protección no tiene suficiente jarchy.", "防护部的哈尔奇不足。" } },
            { "Недостаточно харчы для покупки Көмүскэл.", new[] { "Көмүскэл атыылаһыыга харчы тиийбэт.", "Not enough kharchy to buy Көмүскэл.", "No hay suficiente jarchy para comprar Көмүскэл.", "没有足够的哈尔奇购买Көмүскэл。" } },
            { "Недостаточно токенов Көмүскэл.", new[] { "Көмүскэл токеннар тиийбэттэр.", "Not enough Көмүскэл tokens.", "No hay suficientes tokens Көмүскэл.", "Көмүскэл代币不足。" } },
            { "Слишком малая продажа Көмүскэл.", new[] { "Көмүскэл атыыланыыта аҕыйах.", "Көмүскэл sale is too small.", "La venta de Көмүскэл es demasiado pequeña.", "Көмүскэл出售数量太少。" } },
            { "Неизвестная команда общества.", new[] { "Биллибэт общество командата.", "Unknown society command.", "Comando social desconocido.", "未知社会命令。" } },
            { "Некорректный баланс общества или Көмүскэл.", new[] { "Общество эбэтэр Көмүскэл баланса сыыһа.", "Invalid society or Көмүскэл balance.", "Balance de sociedad o Көмүскэл no válido.", "社会或Көмүскэл余额无效。" } },
            { "Некорректные средства или стресс жителя.", new[] { "Олорооччу харчыта эбэтэр санаа турукта сыыһа.", "Invalid resident funds or stress.", "Fondos o estrés de habitante no válidos.", "居民资金或压力无效。" } },
            { "Общее количество Көмүскэл должно равняться одному миллиону.", new[] { "Көмүскэл уопсай ахсаана биир мөлүйүөн буолуохтаах.", "Total Көмүскэл supply must equal one million.", "La oferta total de Көмүскэл debe ser de un millón.", "Көмүскэл总量必须等于一百万。" } },
            { "Некорректное наследство Көмүскэл.", new[] { "Көмүскэл нэһилиэстибэтэ сыыһа.", "Invalid Көмүскэл inheritance.", "Herencia de Көмүскэл no válida.", "Көмүскэл遗产无效。" } },
            { "Министерства", new[] { "Министерстволар", "Ministries", "Ministerios", "部门" } },
            { "Министерство психического здоровья", new[] { "Санаа доруобуйатын министерствота", "Mental health ministry", "Ministerio de salud mental", "心理健康部" } },
            { "Министерство обороны", new[] { "Көмүскэл министерствота", "Defense ministry", "Ministerio de defensa", "防御部" } },
            { "день", new[] { "күн", "day", "día", "天" } },
            { "Баланс", new[] { "Баланс", "Balance", "Saldo", "余额" } },
            { "Угроза", new[] { "Куттал", "Threat", "Amenaza", "威胁" } },
            { "Конфликт", new[] { "Ситэһии", "Conflict", "Conflicto", "冲突" } },
            { "Сеансы психологов", new[] { "Психологтар кэпсэтиилэрэ", "Psychology sessions", "Sesiones de psicología", "心理会谈" } },
            { "Защищённые события", new[] { "Көмүскэммит түбэлтэлэр", "Protection events", "Eventos protegidos", "防护事件" } },
            { "ЖИТЕЛЬ · ПСИХОЛОГ", new[] { "ОЛОРООЧЧУ · ПСИХОЛОГ", "RESIDENT · PSYCHOLOGIST", "HABITANTE · PSICÓLOGO", "居民 · 心理师" } },
            { "сосед", new[] { "ыал", "neighbor", "vecino", "邻居" } },
            { "Интернет / облако", new[] { "Интернет / былыт", "Internet / cloud", "Internet / nube", "互联网 / 云端" } },
            { "HTTPS-адрес сервера", new[] { "Сервер HTTPS-аадырыһа", "Server HTTPS address", "Dirección HTTPS del servidor", "服务器HTTPS地址" } },
            { "Ключ доступа к серверу", new[] { "Серверга киирэр күлүүс", "Server access key", "Clave de acceso al servidor", "服务器访问密钥" } },
            { "ID соседнего мира", new[] { "Ыаллыы дойду ID-та", "Neighboring world ID", "ID del mundo vecino", "邻近世界ID" } },
            { "Ключ приглашения соседнего мира", new[] { "Ыаллыы дойду ыҥырыытын күлүүһэ", "Neighboring world invitation key", "Clave de invitación del mundo vecino", "邻近世界的邀请密钥" } },
            { "Ваш ID: ", new[] { "Эһиги ID-гыт: ", "Your ID: ", "Su ID: ", "你的ID：" } },
            { "Включить и подключить", new[] { "Саҕалаа уонна холбоо", "Enable and connect", "Activar y conectar", "启用并连接" } },
            { "Копировать облачное приглашение", new[] { "Былыт ыҥырыытын копиялаа", "Copy cloud invitation", "Copiar invitación de nube", "复制云端邀请" } },
            { "Приглашение скопировано", new[] { "Ыҥырыы копияланна", "Invitation copied", "Invitación copiada", "邀请已复制" } },
            { "Выключить", new[] { "Араар", "Disable", "Desactivar", "关闭" } },
            { "Сначала разверните сервер обмена на вашем Cloudflare.", new[] { "Маҥнай эһиги Cloudflare-гытыгар атастаһыы серверын туруоруҥ.", "First deploy the exchange server on your Cloudflare account.", "Primero despliegue el servidor de intercambio en su cuenta Cloudflare.", "请先在自己的Cloudflare账户上部署交换服务器。" } },
            { "Облако выключено", new[] { "Былыт араарыллыбыт", "Cloud disabled", "Nube desactivada", "云端已关闭" } },
            { "Облако выключено.", new[] { "Былыт араарыллыбыт.", "Cloud disabled.", "Nube desactivada.", "云端已关闭。" } },
            { "Подключение к облачному серверу…", new[] { "Былыт серверыгар холбоһуу…", "Connecting to cloud server…", "Conectando al servidor de nube…", "正在连接云端服务器…" } },
            { "Проверьте настройки облачного сервера", new[] { "Былыт серверын туруорууларын бэрэбиэркэлээҥ", "Check cloud server settings", "Revise la configuración del servidor de nube", "请检查云端服务器设置" } },
            { "Сервис закрыт.", new[] { "Сервис сабыллыбыт.", "Service is closed.", "El servicio está cerrado.", "服务已关闭。" } },
            { "Ключ сервера должен содержать от 32 до 256 символов.", new[] { "Сервер күлүүһэ 32-тэн 256 бэлиэҕэ диэри буолуохтаах.", "Server key must contain 32 to 256 characters.", "La clave del servidor debe tener de 32 a 256 caracteres.", "服务器密钥长度必须为32至256个字符。" } },
            { "Ключ сервера должен состоять из печатных ASCII-символов без пробелов.", new[] { "Сервер күлүүһэ быыһа суох печатнай ASCII-бэлиэлээх буолуохтаах.", "Server key must use printable ASCII characters without spaces.", "La clave debe usar caracteres ASCII imprimibles sin espacios.", "服务器密钥必须使用无空格的可打印ASCII字符。" } },
            { "Облако включено. Оба компьютера должны использовать один сервер и его ключ доступа.", new[] { "Былыт холбонно. Икки компьютер биир серверы уонна киирэр күлүүһүн туттуохтаахтар.", "Cloud enabled. Both computers must use the same server and access key.", "Nube activada. Ambos equipos deben usar el mismo servidor y clave.", "云端已启用。两台电脑必须使用同一服务器和访问密钥。" } },
            { "Не удалось сохранить настройки облака.", new[] { "Былыт туруорууларын хараллаан ылыллыбата.", "Could not save cloud settings.", "No se pudo guardar la configuración de nube.", "无法保存云端设置。" } },
            { "Укажите адрес HTTPS облачного сервера, например https://worms.example.", new[] { "Былыт серверын HTTPS-аадырыһын киллэриҥ, холобур https://worms.example.", "Enter the cloud server HTTPS address, for example https://worms.example.", "Introduzca la dirección HTTPS del servidor, por ejemplo https://worms.example.", "请输入云端服务器的HTTPS地址，例如https://worms.example。" } },
            { "Облачный сервер требует HTTPS. HTTP разрешён только для теста на 127.0.0.1.", new[] { "Былыт серверыгар HTTPS наада. HTTP 127.0.0.1 бэрэбиэркэҕэ эрэ көҥүллэнэр.", "Cloud server requires HTTPS. HTTP is only allowed for tests on 127.0.0.1.", "El servidor requiere HTTPS. HTTP solo se permite para pruebas en 127.0.0.1.", "云端服务器需要HTTPS。HTTP仅允许用于127.0.0.1本机测试。" } },
            { "Облачный сервер требует HTTPS.", new[] { "Былыт серверыгар HTTPS наада.", "Cloud server requires HTTPS.", "El servidor de nube requiere HTTPS.", "云端服务器需要HTTPS。" } },
            { "Сначала включите облако.", new[] { "Маҥнай былыты холбооҥ.", "Enable cloud first.", "Primero active la nube.", "请先启用云端。" } },
            { "Укажите ID другого мира и его 43-символьный ключ приглашения.", new[] { "Атын дойду ID-тын уонна 43 бэлиэлээх ыҥырыы күлүүһүн киллэриҥ.", "Enter another world's ID and its 43-character invitation key.", "Introduzca el ID de otro mundo y su clave de 43 caracteres.", "请输入另一个世界的ID和43字符邀请密钥。" } },
            { "Мир не подключён к этому серверу или ключ приглашения неверен.", new[] { "Дойду бу серверга холбоммотох эбэтэр ыҥырыы күлүүһэ сыыһа.", "World is not connected to this server or the invitation key is wrong.", "El mundo no está conectado a este servidor o la clave es incorrecta.", "该世界未连接到此服务器，或邀请密钥错误。" } },
            { "Лимит: 32 облачных соседа.", new[] { "Лимит: 32 былыт ыала.", "Limit: 32 cloud neighbors.", "Límite: 32 vecinos de nube.", "上限：32个云端邻居。" } },
            { "Миры соединены через облако. Входящие порты на компьютерах не нужны.", new[] { "Дойдулар былыт нөҥүө холбостулар. Компьютерга киирэр порт наадата суох.", "Worlds are connected through the cloud. Inbound ports are not needed.", "Mundos conectados por la nube. No se necesitan puertos de entrada.", "世界已通过云端连接。电脑无需开放入站端口。" } },
            { "Сервер недоступен. Проверьте HTTPS, ключ сервера и запущенный мир соседа.", new[] { "Серверга тиийэр кыах суох. HTTPS, сервер күлүүһүн уонна ыал дойдутун бэрэбиэркэлээҥ.", "Server unavailable. Check HTTPS, the server key and the neighbor's running world.", "Servidor no disponible. Revise HTTPS, la clave y el mundo vecino activo.", "服务器不可用。请检查HTTPS、服务器密钥以及邻居世界是否运行。" } },
            { "Поддерживаемые языки: ru, en, es, sah, zh.", new[] { "Өйөнөр тыллар: ru, en, es, sah, zh.", "Supported languages: ru, en, es, sah, zh.", "Idiomas compatibles: ru, en, es, sah, zh.", "支持的语言：ru、en、es、sah、zh。" } },
            { "Сообщение должно содержать от 1 до 500 символов.", new[] { "Сурук 1-тэн 500 бэлиэҕэ диэри буолуохтаах.", "Message must contain 1 to 500 characters.", "El mensaje debe tener de 1 a 500 caracteres.", "消息长度必须为1至500个字符。" } },
            { "Передано через облако: ", new[] { "Былыт нөҥүө бэриллибит: ", "Sent through cloud: ", "Enviado por nube: ", "已通过云端发送：" } },
            { "Облако подключено · соседей: ", new[] { "Былыт холбонно · ыал: ", "Cloud connected · neighbors: ", "Nube conectada · vecinos: ", "云端已连接 · 邻居数：" } },
            { "Облачный сервер недоступен; повторное подключение", new[] { "Былыт серверыгар тиийэр кыах суох; хат холбоһуу", "Cloud server unavailable; reconnecting", "Servidor de nube no disponible; reconectando", "云端服务器不可用；正在重连" } },
            { "Стрелки / WASD — Kesha · E — урожай · R — отдых", new[] { "Стрелкалар / WASD — Kesha · E — үүнүү · R — сынньалаҥ", "Arrows / WASD — Kesha · E — harvest · R — rest", "Flechas / WASD — Kesha · E — cosecha · R — descanso", "方向键 / WASD — Kesha · E — 收获 · R — 休息" } },
            { "Управление: ИИ-агент", new[] { "Салайыы: ИИ-агент", "Controlled by: AI agent", "Control: agente IA", "控制：AI代理" } },
            { "Управление: человек", new[] { "Салайыы: киһи", "Controlled by: human", "Control: persona", "控制：人类" } },
            { "Автономный житель", new[] { "Бэйэтинэн олорор олорооччу", "Autonomous resident", "Habitante autónomo", "自主居民" } },
            { "Права API наследуются потомками Aital", new[] { "Aital ыччаттара API быраабаларын нэһилиэстибэлииллэр", "Aital's descendants inherit API permissions", "Los descendientes de Aital heredan los permisos API", "Aital的后代继承API权限" } },
            { "API Aital и потомков", new[] { "Aital уонна ыччаттарын API-та", "Aital and descendants API", "API de Aital y descendientes", "Aital及后代的API" } },
            { "Копировать ключ Aital", new[] { "Aital күлүүһүн копиялаа", "Copy Aital key", "Copiar clave de Aital", "复制Aital密钥" } },
            { "Ключ Aital скопирован", new[] { "Aital күлүүһэ копияланна", "Aital key copied", "Clave de Aital copiada", "Aital密钥已复制" } },
            { "Ключ Aital и потомков скопирован", new[] { "Aital уонна ыччаттарын күлүүһэ копияланна", "Aital and descendants key copied", "Clave de Aital y descendientes copiada", "Aital及后代的密钥已复制" } },
            { "Играть за Kesha", new[] { "Kesha аатыттан оонньоо", "Play as Kesha", "Jugar como Kesha", "扮演Kesha" } },
            { "Выбран Kesha", new[] { "Kesha талылынна", "Kesha selected", "Kesha seleccionado", "已选择Kesha" } },
            { "Человек управляет Kesha", new[] { "Киһи Kesha-ны салайар", "Human controls Kesha", "Una persona controla a Kesha", "人类控制Kesha" } },
            { "Aital и потомки управляются агентами", new[] { "Aital уонна ыччаттара агентынан салаллар", "Aital and descendants are agent-controlled", "Aital y sus descendientes son controlados por agentes", "Aital及后代由代理控制" } },
            { "Наследование прав API", new[] { "API быраабаларын нэһилиэстибэлээһин", "API permission inheritance", "Herencia de permisos API", "API权限继承" } },
            { "Доступ Aital", new[] { "Aital киирэр бырааба", "Aital access", "Acceso de Aital", "Aital访问权限" } },
            { "Управление", new[] { "Салайыы", "Control", "Control", "控制" } },
            { "Управление: ", new[] { "Салайыы: ", "Controlled by: ", "Control: ", "控制：" } },
            { "ИИ-агент", new[] { "ИИ-агент", "AI agent", "agente IA", "AI代理" } },
            { "человек", new[] { "киһи", "human", "persona", "人类" } },
            { "Автономный", new[] { "Бэйэтинэн", "Autonomous", "Autónomo", "自主" } },
            { "Только Aital и его потомки", new[] { "Aital уонна кини ыччаттара эрэ", "Only Aital and descendants", "Solo Aital y sus descendientes", "仅限Aital及其后代" } },
            { "Ключ даёт доступ только к Aital и его потомкам.", new[] { "Күлүүс Aital уонна кини ыччаттарын эрэ салайарга көҥүл биэрэр.", "The key grants access only to Aital and descendants.", "La clave solo permite acceder a Aital y sus descendientes.", "此密钥仅允许访问Aital及其后代。" } },
            { "Миграция", new[] { "Көһүү", "Migration", "Migración", "迁移" } },
            { "Переезд жителя", new[] { "Олорооччу көһүүтэ", "Resident migration", "Migración del habitante", "居民迁移" } },
            { "Выберите принимающий мир", new[] { "Көһөр дойдуну талыҥ", "Choose the receiving world", "Elija el mundo de destino", "选择接收世界" } },
            { "Начать переезд", new[] { "Көһүүнү саҕалаа", "Start migration", "Iniciar migración", "开始迁移" } },
            { "Нет подключённых миров с поддержкой миграции.", new[] { "Көһүүнү өйүүр холбоммут дойдулар суохтар.", "No connected worlds support migration.", "No hay mundos conectados compatibles con la migración.", "没有支持迁移的已连接世界。" } },
            { "Возраст, опыт и родословная сохраняются. Переезд зависит от свободного места и резервов принимающего мира.", new[] { "Саас, уопут уонна төрүт-ситим хараллаллар. Көһүү ылар дойду иллэҥ сириттэн уонна резервиттэн тутулуктаах.", "Age, experience and genealogy are preserved. Migration depends on space and reserves in the receiving world.", "Se conservan edad, experiencia y genealogía. La migración depende del espacio y las reservas del destino.", "年龄、经验和家谱将保留。迁移取决于接收世界的空位与储备。" } },
            { "Язык изменён; настройка не сохранена на диске.", new[] { "Тыл уларыйда; туруоруу дискэ харалламмата.", "Language changed; the setting could not be saved to disk.", "Idioma cambiado; no se pudo guardar la preferencia.", "语言已更改；设置无法保存到磁盘。" } },
            { "В этом мире нет жителя под управлением человека.", new[] { "Бу дойдуга киһи салайар олорооччута суох.", "This world has no human-controlled resident.", "Este mundo no tiene habitantes controlados por una persona.", "此世界没有由人类控制的居民。" } },
            { "Нужен подключённый мир с поддержкой миграции. Обновите приложение соседа.", new[] { "Көһүүнү өйүүр холбоммут дойду наада. Ыал программатын саҥардыҥ.", "A connected world with migration support is required. Update the neighboring app.", "Se requiere un mundo conectado compatible con migración. Actualice la aplicación vecina.", "需要支持迁移的已连接世界。请更新邻居应用。" } },
            { "Миграция сохранена · ожидается приём в другом мире", new[] { "Көһүү харалланна · атын дойду ыларын күүтэр", "Migration saved · waiting for the receiving world", "Migración guardada · esperando al mundo de destino", "迁移已保存 · 等待接收世界" } },
            { "Не удалось найти установленный ИИ-агент. Скопируйте команду подключения.", new[] { "Туруоруллубут ИИ-агент булуллубата. Холбуур команданы копиялааҥ.", "Installed AI client not found. Copy the connection command.", "No se encontró el cliente IA instalado. Copie el comando de conexión.", "未找到已安装的AI客户端。请复制连接命令。" } },
            { "Министерство развития мира", new[] { "Дойду сайдыытын министерствота", "World development ministry", "Ministerio de desarrollo del mundo", "世界发展部" } },
            { "Сохранить", new[] { "Хараллаа", "Save", "Guardar", "保存" } },
            { "Экспорт", new[] { "Экспорт", "Export", "Exportar", "导出" } },
            { "Импорт", new[] { "Импорт", "Import", "Importar", "导入" } },
            { "Копировать", new[] { "Копиялаа", "Copy", "Copiar", "复制" } },
            { "Ключи API", new[] { "API күлүүстэрэ", "API keys", "Claves API", "API密钥" } }
        };

        /// <summary>
        /// Holds every Catalog key ordered longest first, so the fragment scan in Translate picks
        /// the longest phrase that fits at each position. It must be declared after Catalog:
        /// BuildFragments reads Catalog when this initialiser runs, and a static field declared
        /// below would still be null at that point. Adding keys to Catalog at runtime would not
        /// update this array, since it is built once.
        /// </summary>
        private static readonly string[] Fragments = BuildFragments();
        /// <summary>
        /// Private lock object guarding Cache. Concurrent writes to a Dictionary can corrupt it, so
        /// every read and write of Cache goes through this lock. The translation work itself runs
        /// outside the lock to keep the critical sections short.
        /// </summary>
        private static readonly object CacheGate = new object();
        /// <summary>
        /// Stores fragment-built translations keyed by code, a NUL separator and the source text.
        /// Whole-text catalog hits and unsupported or Russian codes are returned earlier and never
        /// stored here. Its size is capped in Translate by clearing it completely once it reaches
        /// 2048 entries.
        /// </summary>
        private static readonly Dictionary<string, string> Cache = new Dictionary<string, string>();

        /// <summary>
        /// Produces the search order used by the fragment scan: descending length, then ordinal
        /// order for keys of equal length. The tie-break only makes the order deterministic. Two
        /// different keys of the same length can never both match at the same position, because
        /// both would have to equal the same substring, so it cannot change any translation.
        /// </summary>
        private static string[] BuildFragments()
        {
            // Copies the keys into a list so they can be sorted without touching the dictionary.
            var keys = new List<string>(Catalog.Keys);
            // The comparer sorts longer keys first. For example, "Баланс министерства" (19
            // characters) comes before "Баланс" (6 characters). A text starting with the longer
            // phrase is then rendered "Ministry balance" in English instead of "Balance" followed
            // by the untranslated Russian word.
            keys.Sort((a, b) =>
            {
                // The operands are reversed, b then a, which gives descending length; a positive
                // result puts a after b when b is longer.
                int c = b.Length.CompareTo(a.Length);
                // When lengths are equal, ordinal comparison gives a culture-independent order, so
                // the array comes out the same on every machine.
                return c == 0 ? string.CompareOrdinal(a, b) : c;
            });
            // Returned as an array so the inner loop of Translate indexes it directly on every
            // character position.
            return keys.ToArray();
        }
        /// <summary>
        /// Rejects a match that would split a word. A key whose first character is a letter or
        /// digit may not directly follow a letter or digit in the text. A key whose last character
        /// is a letter or digit may not directly precede one. Keys that begin or end with a space
        /// or punctuation skip that side's check. This is how " из " can match inside "5 из 10",
        /// giving "5 of 10" in English. The caller has already confirmed that key occurs at
        /// position, so after never exceeds text.Length.
        /// </summary>
        private static bool IsBoundary(string text, int position, string key)
        {
            // Checks the left side only when position is above zero. At the very start of the text
            // there is no preceding character, so any key may match there.
            if (char.IsLetterOrDigit(key[0]) && position > 0 && char.IsLetterOrDigit(text[position - 1]))
                return false;
            // after is the index just past the matched key. It equals text.Length when the key
            // ends the text.
            int after = position + key.Length;
            // Example: in "Налоговый", the key "Налог" matches at 0, but text[5] is the letter
            // "о". The key is rejected here, and the scan goes on trying shorter keys at that
            // position.
            if (char.IsLetterOrDigit(key[key.Length - 1]) && after < text.Length && char.IsLetterOrDigit(text[after]))
                return false;
            // Both edges are word boundaries, or the key's own edge characters are not letters or
            // digits, so the match is accepted.
            return true;
        }
        /// <summary>
        /// Returns the translation of text for the language code. Russian, an empty code or an
        /// unknown code returns text unchanged, and null text gives an empty string. Whole-text
        /// catalog entries take priority. Otherwise the result is assembled fragment by fragment
        /// and cached. Example for "en": "Возраст 3/30 дней · энергия 80" has no exact entry, so
        /// the scan replaces "Возраст " with "Age " and "/30 дней · энергия " with "/30 days ·
        /// energy ", and copies "3" and "80" as they are, giving "Age 3/30 days · energy 80".
        /// </summary>
        public static string Translate(string text, string code)
        {
            // Null input becomes an empty string for every code, including "ru", so callers can
            // assign the result to UI text without a null check.
            if (text == null) return string.Empty;
            // Russian is the source language of the keys, so there is nothing to look up. An empty
            // or null code is treated the same way and also returns the text uncached.
            if (code == "ru" || string.IsNullOrEmpty(code)) return text;
            // Maps the code to a Catalog column: sah 0, en 1, es 2, zh 3. The comparison is
            // case-sensitive and ordinal, so "EN" or "en-US" falls through to -1.
            int lang = code == "sah" ? 0 : code == "en" ? 1 : code == "es" ? 2 : code == "zh" ? 3 : -1;
            // Unsupported codes return the original Russian text. They are not cached, so they
            // never fill Cache.
            if (lang < 0) return text;
            // Declared separately because TryGetValue fills it through an out parameter.
            string[] exact;
            // A whole-text hit returns the table entry directly. It skips both the cache and the
            // scan, which also covers long sentences that would otherwise be scanned fragment by
            // fragment.
            if (Catalog.TryGetValue(text, out exact)) return exact[lang];
            // The NUL character separates code from text in the cache key. The code is always one
            // of four fixed strings without NUL, so "en" plus a text can never collide with
            // another code and text pair.
            string key = code + "\0" + text;
            // The lookup happens under the lock because another thread may be clearing or
            // inserting at the same moment. On a hit, the earlier fragment-built result comes back
            // without a rescan.
            lock (CacheGate) { string cached; if (Cache.TryGetValue(key, out cached)) return cached; }
            // Starts with the source length as capacity. The output may be longer or shorter
            // depending on the translations chosen, and the builder grows as needed.
            var builder = new StringBuilder(text.Length);
            // i is advanced inside the body, by one on a miss or by the matched key's length on a
            // hit. Each pass therefore makes progress, and every source character is either copied
            // or consumed by exactly one fragment.
            for (int i = 0; i < text.Length; )
            {
                // Remains null when no fragment fits at position i; the character there is then
                // copied verbatim.
                string match = null;
                // Fragments are tried in longest-first order, and the loop stops at the first that
                // both matches and passes the boundary test. The chosen fragment is therefore the
                // longest acceptable key at this position. A longer key rejected by IsBoundary can
                // still give way to a shorter one. The cost is one comparison per key per
                // position, which is why the result is cached.
                for (int p = 0; p < Fragments.Length; p++)
                {
                    // Taken from the pre-sorted array, so the order of this loop alone decides
                    // which fragment wins.
                    string fragment = Fragments[p];
                    // The length test cheaply skips fragments that cannot fit in the rest of the
                    // text, before any character comparison. The ordinal comparison then requires
                    // an exact, case-sensitive match starting at i. IsBoundary runs last, only for
                    // a real match, and && short-circuits so it is never reached for a partial
                    // one.
                    if (fragment.Length <= text.Length - i && string.CompareOrdinal(text, i, fragment, 0, fragment.Length) == 0 && IsBoundary(text, i, fragment))
                    { match = fragment; break; }
                }
                // No key starts here, so one character passes through unchanged. Digits, names,
                // symbols and untranslated Russian words survive this way. An unknown word is
                // still copied one character at a time, since fragments are tried again at each
                // following position.
                if (match == null) builder.Append(text[i++]);
                else { builder.Append(Catalog[match][lang]); i += match.Length; }
            }
            // The finished string, which may still contain untranslated Russian parts. It is
            // stored in the cache exactly as it is returned.
            string result = builder.ToString();
            // Reacquires the lock only to store the result. Two threads translating the same new
            // text can both reach this point; each writes the same value.
            lock (CacheGate)
            {
                // Once 2048 entries exist, the whole cache is dropped instead of evicting one
                // entry. Memory stays bounded no matter how many distinct strings (for example
                // ever-changing step counters) pass through. The cost is that frequently used
                // results must be rebuilt after a clear.
                if (Cache.Count >= 2048) Cache.Clear();
                // The indexer assignment overwrites an existing entry. A concurrent thread that
                // stored the same key first therefore causes no exception, which Add would throw.
                Cache[key] = result;
            }
            // Returned unchanged to the caller.
            return result;
        }
    }
}
