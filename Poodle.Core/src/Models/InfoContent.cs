/*
 * Builds the localized reference text for each service as a list of sections. For picks one of
 * three fixed lists of seven service sections by language code. It then appends a "platform"
 * section and a "workflow" section, which PlatformSection and WorkflowSection build for the same
 * code, so every call returns nine sections in a fixed order. Each section is built from an id, a
 * title, a summary, an array of label/value facts and an array of tips. Between languages only the
 * wording changes; the ids and the number and order of facts and tips stay the same. All content
 * is literal text, and nothing is read from settings, the file system or the machine.
 */
using System.Collections.Generic;
using System.Linq;

namespace Poodle.Core.Models;

/// <summary>
/// Holds no state beyond the three static readonly lists, which the runtime initializes once,
/// before the first call to For uses them. For is the only public member. Every other member exists
/// to supply it, so a new language or section has to be wired through For and both section methods
/// together.
/// </summary>
public static class InfoContent
{
	/// <summary>
	/// Returns the seven service sections for the language, followed by its platform section and
	/// its workflow section, in that order. Matching is exact and case-sensitive, because a C#
	/// switch on string constants compares with ordinal equality. Codes such as "AR", "ar-IQ",
	/// "ckb-IQ", an empty string or null all fall through to English rather than failing. Example:
	/// For("badini") takes the seven-entry Kurdish list, appends the Kurdish "platform" and
	/// "workflow" sections, and returns an array of nine. For("fr") returns the nine English
	/// sections.
	/// </summary>
	public static IReadOnlyList<InfoSection> For(string language)
	{
		// "ckb" and "badini" share one list, so there is no separate text for the second code.
		// This switch must accept exactly the same codes as the switches in PlatformSection and
		// WorkflowSection. If they differ, a code listed here but missing there would get
		// translated service sections followed by English platform and workflow sections.
		IReadOnlyList<InfoSection> result = language switch
		{
			"ckb" or "badini" => Kurdish,
			"ar" => Arabic,
			_ => English
		};
		// Concat keeps the chosen list's order and adds the two extra sections at the end,
		// platform first and then workflow. ToArray copies the section references into a new array
		// on every call, so a caller that casts the result and writes into it cannot change the
		// static lists. The seven service sections are the same shared instances on every call.
		// The platform and workflow sections are built new each time.
		return result
			.Concat(new[] { PlatformSection(language), WorkflowSection(language) })
			.ToArray();
	}

	private static InfoSection WorkflowSection(string language) => language switch
	{
		"ckb" or "badini" => new InfoSection(
			"workflow", "خێراتر کارکردن",
			"سێ شت کە ڕۆژانە کات دەگەڕێننەوە: گەڕانی گشتی، PHP ی جیاواز بۆ هەر ماڵپەڕێک، و بەڕێوەبردنی بنکەی زانیاری بەبێ phpMyAdmin.",
			new[]
			{
				new InfoFact("گەڕانی گشتی", "Ctrl + K"),
				new InfoFact("PHP بۆ هەر ماڵپەڕێک", "Local Domains → ✎ → PHP"),
				new InfoFact("بنکەی زانیاری", "Databases"),
				new InfoFact("باکئەپەکان", "Documents\\Poodle Backups"),
			},
			new[]
			{
				"Ctrl + K لێبدە و چەند پیتێک بنووسە: «start my» بۆ دەستپێکردنی MySQL، ناوی ماڵپەڕێک بۆ کردنەوەی، یان «php 7.4» بۆ گۆڕینی PHP. Enter جێبەجێی دەکات.",
				"لە Local Domains، دوگمەی دەستکاری ماڵپەڕێک بکەرەوە و وەشانی PHP هەڵبژێرە. هەر ماڵپەڕێک دەتوانێت وەشانی خۆی هەبێت و هەموویان پێکەوە کار دەکەن.",
				"لە Databases بنکەی نوێ دروست بکە، بە یەک کلیک باکئەپی .sql.gz بگرە یان بیگەڕێنەرەوە، و بۆ هەر پڕۆژەیەک بەکارهێنەرێکی تایبەت دروست بکە؛ هێڵەکانی .env خۆیان کۆپی دەکرێن.",
			}),
		"ar" => new InfoSection(
			"workflow", "عمل أسرع",
			"ثلاثة أشياء توفّر الوقت يومياً: البحث الشامل، وإصدار PHP خاص لكل موقع، وإدارة قواعد البيانات دون phpMyAdmin.",
			new[]
			{
				new InfoFact("البحث الشامل", "Ctrl + K"),
				new InfoFact("PHP لكل موقع", "Local Domains → ✎ → PHP"),
				new InfoFact("قواعد البيانات", "Databases"),
				new InfoFact("النسخ الاحتياطية", "Documents\\Poodle Backups"),
			},
			new[]
			{
				"اضغط Ctrl + K واكتب بضعة أحرف: «start my» لتشغيل MySQL، أو اسم موقع لفتحه، أو «php 7.4» لتبديل PHP. يضغط Enter على النتيجة.",
				"في Local Domains افتح تعديل الموقع واختر إصدار PHP. لكل موقع إصداره، وكلها تعمل معاً.",
				"في Databases أنشئ قاعدة جديدة، وخذ نسخة \u200E.sql.gz أو استعدها بنقرة، وأنشئ مستخدماً خاصاً لكل مشروع؛ تُنسخ أسطر \u200E.env تلقائياً.",
			}),
		_ => new InfoSection(
			"workflow", "Working faster",
			"Three things that save time every day: search everything, a PHP version per site, and databases without phpMyAdmin.",
			new[]
			{
				new InfoFact("Search everything", "Ctrl + K"),
				new InfoFact("PHP per site", "Local Domains → ✎ → PHP"),
				new InfoFact("Databases", "Databases"),
				new InfoFact("Backups", "Documents\\Poodle Backups"),
			},
			new[]
			{
				"Press Ctrl + K and type a few letters: \"start my\" starts MySQL, a site's name opens it, \"php 7.4\" switches PHP. Enter runs it.",
				"In Local Domains, edit a site and pick its PHP version. Every site can have its own, and they all run side by side.",
				"In Databases, create a database, back it up to .sql.gz or restore it in one click, and give each project its own login; the .env lines are copied for you.",
			}),
	};

	/// <summary>
	/// Builds the "platform" section for the given code, constructing a new instance on each call.
	/// Every language has five facts and four tips, in the same order. The fact values "760 × 520",
	/// the settings path and the two tunnel names stay the same in every language. Only the labels
	/// are translated. The window size here is plain text, and nothing in this class ties it to any
	/// other value in the program, so a change elsewhere must be copied into all three branches by
	/// hand.
	/// </summary>
	private static InfoSection PlatformSection(string language) => language switch
	{
		"ckb" or "badini" => new InfoSection(
			"platform", "Poodle و ئامرازە جێگرەوەکان",
			"Poodle هەوڵ دەدات بەبێ تێکەڵی لەگەڵ XAMPP، Laragon، WampServer و ستاکەکانی تر کار بکات. ئەگەر پۆرتێک گیرا بێت و Auto port resolution چالاک بێت، پۆرتێکی ئازادی نزیک هەڵدەبژێرێت. Nginx و Caddy لە لیستی کارتی Apache، MariaDB و PostgreSQL لە لیستی MySQL، smtp4dev و MailHog و MailDev لە لیستی Mailpit، و WinSCP و Cyberduck لە لیستی FileZilla دادەبەزێنرێن و بەکاردەهێنرێن؛ Tools بۆ ئامرازەکانی گەشەپێدانە.",
			new[]
			{
				new InfoFact("قەبارەی کەمترین پەنجەرە", "760 × 520"),
				new InfoFact("ڕێکخستنی پۆرت", "Settings → Ports"),
				new InfoFact("ئامرازە جێگرەوەکان", "Tools"),
				new InfoFact("Public Server", "Cloudflare Tunnel / ngrok"),
				new InfoFact("Donate", "https://www.devstack.example/donate"),
			},
			new[]
			{
				"کاتێک Apache، MySQL، Tomcat یان Mailpit دەست پێ دەکات، Poodle پۆرتەکە لە Windows TCP table پشکنین دەکات.",
				"ئەگەر پۆرتەکە لەلایەن XAMPP، Laragon یان بەرنامەیەکی ترەوە گیراو بێت، Poodle بەرنامەکە ناوەستێنێت؛ لەبری ئەوە پۆرتێکی ئازاد هەڵدەبژێرێت ئەگەر ئەو خزمەتگوزارییە بتوانرێت بگوازرێتەوە.",
				"Tools بۆ دامەزراندن و update ـی کۆتا وەشانی package ـەکان WinGet بەکاردهێنێت؛ بەتنی refresh دۆخی دامەزراندن و update نوێ دەکاتەوە.",
				"کلیک لەسەر ناوی هەر کارتێک لیستی جێگرەوەکانی هەمان خزمەتگوزاری دەکاتەوە: Apache/Nginx/Caddy، MySQL/MariaDB، FileZilla، Tomcat/Jetty و Mailpit/smtp4dev. ئەگەر جێگرەوەکە دامەزرابوو Poodle یەکسەر بەکاری دەهێنێت؛ ئەگەر نەبوو، دامەزراندن یان لینکی فەرمی پێشکەش دەکات.",
			}),
		"ar" => new InfoSection(
			"platform", "Poodle والأدوات البديلة",
			"يتجنب Poodle التدخل في XAMPP وLaragon وWampServer وغيرها. عند تفعيل الحل التلقائي لتعارض المنافذ، يختار منفذاً حراً قريباً عندما تكون الخدمة قابلة للنقل. يُنزَّل Nginx وCaddy من قائمة بطاقة Apache، وMariaDB وPostgreSQL من قائمة MySQL، وsmtp4dev وMailHog وMailDev من قائمة Mailpit، وWinSCP وCyberduck من قائمة FileZilla؛ أما صفحة Tools فهي لأدوات التطوير.",
			new[]
			{
				new InfoFact("الحد الأدنى للنافذة", "760 × 520"),
				new InfoFact("إعدادات المنافذ", "Settings → Ports"),
				new InfoFact("الأدوات البديلة", "Tools"),
				new InfoFact("Public Server", "Cloudflare Tunnel / ngrok"),
				new InfoFact("Donate", "https://www.devstack.example/donate"),
			},
			new[]
			{
				"قبل تشغيل Apache أو MySQL أو Tomcat أو Mailpit، يفحص Poodle جدول TCP في ويندوز.",
				"إذا كان المنفذ مستخدماً من XAMPP أو Laragon أو برنامج آخر، لا يغلقه Poodle؛ بل ينتقل إلى منفذ حر عندما تدعم الخدمة ذلك.",
				"تستخدم صفحة Tools برنامج WinGet لتثبيت أحدث حزمة متاحة وتحديثها، ويعيد زر Refresh قراءة حالة التثبيت والتحديث.",
				"النقر على اسم كل بطاقة يفتح بدائل الخدمة نفسها: Apache/Nginx/Caddy وMySQL/MariaDB وFileZilla وTomcat/Jetty وMailpit/smtp4dev. إذا كان البديل مثبتاً يستخدمه Poodle مباشرة، وإلا يبدأ التثبيت أو يفتح المصدر الرسمي.",
			}),
		_ => new InfoSection(
			"platform", "Poodle, alternatives and port safety",
			"Poodle avoids taking over services owned by XAMPP, Laragon, WampServer or another stack. With automatic conflict resolution enabled, it moves supported services to a nearby free port. Nginx and Caddy come from the Apache card's drop-down, MariaDB and PostgreSQL from MySQL's, smtp4dev, MailHog and MailDev from Mailpit's, and the WinSCP / Cyberduck clients from FileZilla's; Tools installs developer utilities.",
			new[]
			{
				new InfoFact("Minimum window", "760 × 520"),
				new InfoFact("Port settings", "Settings → Ports"),
				new InfoFact("Alternative tools", "Tools"),
				new InfoFact("Public Server", "Cloudflare Tunnel / ngrok"),
				new InfoFact("Donate", "https://www.devstack.example/donate"),
			},
			new[]
			{
				"Before Apache, MySQL, Tomcat or Mailpit starts, Poodle checks the Windows TCP listener table.",
				"If a port belongs to XAMPP, Laragon or another process, Poodle does not stop that program; it moves to a free port when the service supports it.",
				"The Tools page uses WinGet to install the newest available package and to update installed packages; Refresh rechecks their state.",
				"Clicking the name on each card opens that slot's providers: Apache/Nginx/Caddy, MySQL/MariaDB, FileZilla, Tomcat/Jetty, or Mailpit/smtp4dev. Poodle uses an installed provider immediately; otherwise it starts installation or opens the official source.",
			}),
	};

	/// <summary>
	/// The English service sections, in the order the output keeps: "apache", "mysql", "filezilla",
	/// "tomcat", "mailpit", "redis", "vhosts". Their fact counts are five, six, four, five, four,
	/// five and four, and every section has four tips. Hosts, ports, URLs and paths are written as
	/// literal strings. A changed default therefore has to be edited in this list and in the
	/// matching entry of the Kurdish and Arabic lists alike. Doubled backslashes in these paths
	/// print as single ones, so "apache\\conf\\httpd.conf" reads apache\conf\httpd.conf.
	/// </summary>
	private static readonly IReadOnlyList<InfoSection> English = new[]
	{
		new InfoSection(
			"apache",
			"Apache",
			"The web server. It answers browser requests, runs your PHP files, and is what makes http://localhost and every virtual host reachable. Nothing else here serves web pages.",
			new[]
			{
				new InfoFact("Address", "http://localhost"),
				new InfoFact("Port", "80 (HTTPS on 443)"),
				new InfoFact("Site folder", "htdocs\\ inside the Poodle folder"),
				new InfoFact("Config", "apache\\conf\\httpd.conf"),
				new InfoFact("Log", "apache\\logs\\error.log"),
			},
			new[]
			{
				"Put a project folder inside htdocs, then open http://localhost/<folder>.",
				"For a name of your own instead, use Virtual Hosts.",
				"A .php file only runs if PHP is linked to Apache - the PHP page shows which version is active.",
				"If Apache will not start, the error banner shows what Apache itself said. Port 80 taken by Skype or IIS is the usual cause.",
			}),

		new InfoSection(
			"mysql",
			"MySQL / MariaDB",
			"The database. Your projects connect to it over TCP; you look inside it with phpMyAdmin, which the selected web server (Apache, Nginx or Caddy) serves.",
			new[]
			{
				new InfoFact("Host", "127.0.0.1"),
				new InfoFact("Port", "3306"),
				new InfoFact("User", "root"),
				new InfoFact("Password", "(empty by default)"),
				new InfoFact("phpMyAdmin", "http://localhost/phpmyadmin/"),
				new InfoFact("Data", "mysql\\data\\"),
			},
			new[]
			{
				"In a Laravel .env:  DB_HOST=127.0.0.1  DB_PORT=3306  DB_USERNAME=root  DB_PASSWORD=",
				"Create a database in phpMyAdmin first - Laravel will not create one for you.",
				"Use 127.0.0.1 rather than localhost: on Windows, localhost can resolve to IPv6 and the connection then fails with no useful message.",
				"Never set a root password here and then forget it. This is a development database; if it is lost, the data goes with it.",
			}),

		new InfoSection(
			"filezilla",
			"FileZilla Server",
			"An FTP server, for testing upload and download code against a real FTP endpoint without touching a live host.",
			new[]
			{
				new InfoFact("Host", "127.0.0.1"),
				new InfoFact("Port", "21"),
				new InfoFact("Admin port", "14148"),
				new InfoFact("Users", "Set in the FileZilla interface"),
			},
			new[]
			{
				"Start it in Poodle, then press Open to bring up the FileZilla administration window.",
				"Add a user there and give it a folder - a fresh install has no users, so nothing can log in yet.",
				"Connect with any FTP client to 127.0.0.1 on port 21 using that user.",
				"If it will not start, a FileZilla Windows service is usually already holding port 21. Poodle stops and disables it for you when it can.",
			}),

		new InfoSection(
			"tomcat",
			"Tomcat",
			"A Java servlet container, for running .war applications and JSP pages. It is entirely separate from Apache and serves on its own port.",
			new[]
			{
				new InfoFact("Address", "http://localhost:8080"),
				new InfoFact("Shutdown port", "8005"),
				new InfoFact("Applications", "tomcat\\webapps\\"),
				new InfoFact("Config", "tomcat\\conf\\server.xml"),
				new InfoFact("Needs", "Java (a JRE or JDK)"),
			},
			new[]
			{
				"Drop a .war file into tomcat\\webapps and Tomcat unpacks and serves it within seconds.",
				"A folder named myapp there becomes http://localhost:8080/myapp.",
				"Tomcat will not start without Java. Poodle looks for a bundled one, then JAVA_HOME, then any JDK installed on the machine.",
				"It takes longer to start than the others - a cold start can pass twenty seconds.",
			}),

		new InfoSection(
			"mailpit",
			"Mailpit",
			"A mail catcher. It accepts any message your application sends and shows it in a web inbox, but never delivers anything anywhere - so a mistake in a mailing loop cannot reach a real person.",
			new[]
			{
				new InfoFact("SMTP host", "127.0.0.1"),
				new InfoFact("SMTP port", "1025"),
				new InfoFact("Inbox", "http://localhost:8025"),
				new InfoFact("Authentication", "None - it accepts everything"),
			},
			new[]
			{
				"In a Laravel .env:  MAIL_MAILER=smtp  MAIL_HOST=127.0.0.1  MAIL_PORT=1025  MAIL_USERNAME=null  MAIL_PASSWORD=null",
				"Send mail from your app as normal, then press Open on the Mailpit card to read it.",
				"Port 1025 rather than 25 on purpose: ports below 1024 need administrator rights on Windows.",
				"Nothing is ever sent to a real address, which is the point - test with real customer addresses safely.",
			}),

		new InfoSection(
			"redis",
			"Redis",
			"An in-memory key-value store: the usual home for a framework's cache, sessions and queues. It answers in well under a millisecond and keeps a snapshot on disk, so the keys survive a stop.",
			new[]
			{
				new InfoFact("Host", "127.0.0.1"),
				new InfoFact("Port", "6379"),
				new InfoFact("Password", "None (local only)"),
				new InfoFact("Data", "%LOCALAPPDATA%\\Poodle\\providers\\redis\\"),
				new InfoFact("Config", "redis.conf in the same folder"),
			},
			new[]
			{
				"In a Laravel .env:  REDIS_HOST=127.0.0.1  REDIS_PORT=6379  CACHE_STORE=redis  SESSION_DRIVER=redis  QUEUE_CONNECTION=redis",
				"PHP talks to it through the phpredis extension or the predis package (composer require predis/predis).",
				"Open on the Redis card starts redis-cli already connected - try  PING  or  KEYS *.",
				"It listens on 127.0.0.1 only, so nothing outside this PC can reach it.",
			}),

		new InfoSection(
			"vhosts",
			"Virtual Hosts",
			"A name of your own for a project - myshop.poodle instead of localhost/myshop. Poodle writes the Apache configuration and the Windows hosts entry for you.",
			new[]
			{
				new InfoFact("Suffix", ".poodle (Poodle's own; older .test names keep working)"),
				new InfoFact("Apache config", "apache\\conf\\extra\\httpd-vhosts.conf"),
				new InfoFact("Hosts file", "C:\\Windows\\System32\\drivers\\etc\\hosts"),
				new InfoFact("Needs", "Administrator, to edit the hosts file"),
			},
			new[]
			{
				"Choose the project folder. For Laravel, Poodle points the site at public\\ by itself - serving the project root would expose your .env.",
				"A name is suggested from the folder name and ends in .poodle; type just \"shop\" and it becomes shop.poodle. The hosts file answers these names, so they never need to exist on the internet. When typing one into the browser by hand, start with http:// the first time so the browser does not treat it as a search.",
				"Press Add. Apache restarts, and the browser opens on the new name.",
				"Opening a host starts Apache first if it is not running - a local domain is only a name until something is listening on it.",
			}),
	};

	private static readonly IReadOnlyList<InfoSection> Kurdish = new[]
	{
		new InfoSection(
			"apache",
			"ئەپاچی",
			"ڕاژەی وێب. وەڵامی داواکاری براوسەر دەداتەوە، فایلە PHPـەکانت جێبەجێ دەکات، و ئەوەیە کە http://localhost و هەموو ڕاژەیەکی خەیاڵی دەگەیەنێت. هیچ شتێکی تر لێرەدا پەڕەی وێب پێشکەش ناکات.",
			new[]
			{
				new InfoFact("ناونیشان", "http://localhost"),
				new InfoFact("پۆرت", "80 (HTTPS لەسەر 443)"),
				new InfoFact("بوخچەی ماڵپەڕ", "htdocs\\ لەناو بوخچەی پودڵ"),
				new InfoFact("ڕێکخستن", "apache\\conf\\httpd.conf"),
				new InfoFact("لۆگ", "apache\\logs\\error.log"),
			},
			new[]
			{
				"بوخچەی پرۆژەکەت بخە ناو htdocs، پاشان http://localhost/<بوخچە> بکەرەوە.",
				"بۆ ناوێکی تایبەت بە خۆت، ڕاژەی خەیاڵی بەکاربهێنە.",
				"فایلی .php تەنیا کاردەکات ئەگەر PHP بە ئەپاچییەوە بەستراوە - پەڕەی PHP وەشانی چالاک پیشان دەدات.",
				"ئەگەر ئەپاچی دەست پێ نەکات، بانەری هەڵەکە وشەکانی خودی ئەپاچی پیشان دەدات. زۆرجار پۆرتی 80 لەلایەن Skype یان IIS گیراوە.",
			}),

		new InfoSection(
			"mysql",
			"MySQL / MariaDB",
			"داتابەیس. پرۆژەکانت بە TCP پەیوەندی پێوە دەکەن؛ بە phpMyAdmin ناوەوەی دەبینیت، کە وێب\u200Cسێرڤەری هەڵبژێردراو (Apache، Nginx یان Caddy) پێشکەشی دەکات.",
			new[]
			{
				new InfoFact("هۆست", "127.0.0.1"),
				new InfoFact("پۆرت", "3306"),
				new InfoFact("بەکارهێنەر", "root"),
				new InfoFact("وشەی نهێنی", "(بەتاڵە بە بنەڕەت)"),
				new InfoFact("phpMyAdmin", "http://localhost/phpmyadmin/"),
				new InfoFact("داتا", "mysql\\data\\"),
			},
			new[]
			{
				"لە .envی Laravel:  DB_HOST=127.0.0.1  DB_PORT=3306  DB_USERNAME=root  DB_PASSWORD=",
				"سەرەتا داتابەیسێک لە phpMyAdmin دروست بکە - Laravel خۆی دروستی ناکات.",
				"127.0.0.1 بەکاربهێنە نەک localhost: لەسەر ویندۆز، localhost لەوانەیە ببێتە IPv6 و پەیوەندییەکە بێ هیچ پەیامێکی بەسوود شکست بهێنێت.",
				"وشەی نهێنی بۆ root دامەنێ و پاشان لەبیری بکەیت. ئەمە داتابەیسی گەشەپێدانە؛ ئەگەر لەدەست بچێت، داتاکەشی لەگەڵدا دەڕوات.",
			}),

		new InfoSection(
			"filezilla",
			"FileZilla Server",
			"ڕاژەیەکی FTP، بۆ تاقیکردنەوەی کۆدی بارکردن و داگرتن لەسەر خاڵێکی FTPی ڕاستەقینە بەبێ دەستلێدانی هۆستێکی زیندوو.",
			new[]
			{
				new InfoFact("هۆست", "127.0.0.1"),
				new InfoFact("پۆرت", "21"),
				new InfoFact("پۆرتی بەڕێوەبردن", "14148"),
				new InfoFact("بەکارهێنەران", "لە ڕووکاری FileZilla دادەنرێن"),
			},
			new[]
			{
				"لە پودڵ دەستی پێ بکە، پاشان Open بپەستە بۆ کردنەوەی پەنجەرەی بەڕێوەبردنی FileZilla.",
				"لەوێ بەکارهێنەرێک زیاد بکە و بوخچەیەکی پێ بدە - دامەزراندنێکی نوێ هیچ بەکارهێنەرێکی نییە، بۆیە کەس ناتوانێت بچێتە ژوورەوە.",
				"بە هەر کلاینتێکی FTP پەیوەندی بکە بە 127.0.0.1 لەسەر پۆرتی 21 بەو بەکارهێنەرە.",
				"ئەگەر دەست پێ نەکات، زۆرجار خزمەتگوزارییەکی ویندۆزی FileZilla پۆرتی 21ـی گرتووە. پودڵ دەیوەستێنێت و ناچالاکی دەکات ئەگەر بتوانێت.",
			}),

		new InfoSection(
			"tomcat",
			"Tomcat",
			"کۆنتەینەرێکی servletی جاڤا، بۆ کارپێکردنی بەرنامەی .war و پەڕەی JSP. بە تەواوی جیاوازە لە ئەپاچی و لەسەر پۆرتی خۆی پێشکەش دەکات.",
			new[]
			{
				new InfoFact("ناونیشان", "http://localhost:8080"),
				new InfoFact("پۆرتی وەستان", "8005"),
				new InfoFact("بەرنامەکان", "tomcat\\webapps\\"),
				new InfoFact("ڕێکخستن", "tomcat\\conf\\server.xml"),
				new InfoFact("پێویستی", "جاڤا (JRE یان JDK)"),
			},
			new[]
			{
				"فایلێکی .war بخە ناو tomcat\\webapps و تۆمکات لە چەند چرکەیەکدا دەریدەهێنێت و پێشکەشی دەکات.",
				"بوخچەیەک بە ناوی myapp لەوێدا دەبێتە http://localhost:8080/myapp.",
				"تۆمکات بەبێ جاڤا دەست پێ ناکات. پودڵ سەرەتا بەدوای جاڤایەکی لەگەڵدا دەگەڕێت، پاشان JAVA_HOME، پاشان هەر JDKـێکی دامەزراو.",
				"لەوانی تر درێژتر دەخایەنێت - دەستپێکردنێکی سارد لەوانەیە لە بیست چرکە تێپەڕێت.",
			}),

		new InfoSection(
			"mailpit",
			"Mailpit",
			"ڕاگری ئیمەیڵ. هەر پەیامێک وەردەگرێت کە بەرنامەکەت دەینێرێت و لە ئینبۆکسێکی وێبدا پیشانی دەدات، بەڵام هەرگیز بۆ هیچ شوێنێک ناینێرێت - بۆیە هەڵەیەک لە حەلقەیەکی ئیمەیڵدا ناتوانێت بگاتە کەسێکی ڕاستەقینە.",
			new[]
			{
				new InfoFact("هۆستی SMTP", "127.0.0.1"),
				new InfoFact("پۆرتی SMTP", "1025"),
				new InfoFact("ئینبۆکس", "http://localhost:8025"),
				new InfoFact("سەلماندن", "نییە - هەموو شتێک وەردەگرێت"),
			},
			new[]
			{
				"لە .envی Laravel:  MAIL_MAILER=smtp  MAIL_HOST=127.0.0.1  MAIL_PORT=1025  MAIL_USERNAME=null  MAIL_PASSWORD=null",
				"وەک ئاسایی ئیمەیڵ لە بەرنامەکەتەوە بنێرە، پاشان Open بپەستە لەسەر کارتی Mailpit بۆ خوێندنەوەی.",
				"پۆرتی 1025 نەک 25 بە ئەنقەست: پۆرتی خوارتر لە 1024 دەسەڵاتی ئەدمینی دەوێت لەسەر ویندۆز.",
				"هیچ شتێک بۆ ناونیشانێکی ڕاستەقینە نانێردرێت، کە مەبەستەکەیە - بە ناونیشانی ڕاستەقینەی کڕیار بە سەلامەتی تاقی بکەرەوە.",
			}),

		new InfoSection(
			"redis",
			"Redis",
			"بنکەیەکی key-value لە ناو RAM ـدا: شوێنی ئاسایی cache و session و queue ی فریمەوەرکەکان. لە کەمتر لە میلی\u200Cچرکەیەکدا وەڵام دەداتەوە و وێنەیەک لەسەر دیسک هەڵدەگرێت، بۆیە کلیلەکان دوای ڕاگرتنیش دەمێننەوە.",
			new[]
			{
				new InfoFact("هۆست", "127.0.0.1"),
				new InfoFact("پۆرت", "6379"),
				new InfoFact("وشەی نهێنی", "نییە (تەنها ناوخۆیی)"),
				new InfoFact("داتا", "%LOCALAPPDATA%\\Poodle\\providers\\redis\\"),
				new InfoFact("ڕێکخستن", "redis.conf لە هەمان بوخچە"),
			},
			new[]
			{
				"لە .env ی Laravel:  REDIS_HOST=127.0.0.1  REDIS_PORT=6379  CACHE_STORE=redis  SESSION_DRIVER=redis  QUEUE_CONNECTION=redis",
				"PHP لە ڕێگەی extension ی phpredis یان پاکێجی predis پەیوەندی پێوە دەکات (composer require predis/predis).",
				"دوگمەی کردنەوە لەسەر کارتی Redis، redis-cli دەکاتەوە کە پێشتر پەیوەستە - PING یان KEYS * تاقی بکەرەوە.",
				"تەنها لەسەر 127.0.0.1 گوێ دەگرێت، بۆیە هیچ شتێک لە دەرەوەی ئەم کۆمپیوتەرە ناگاتە پێی.",
			}),

		new InfoSection(
			"vhosts",
			"ڕاژەی خەیاڵی",
			"ناوێکی تایبەت بۆ پرۆژەکەت - myshop.poodle لەبری localhost/myshop. پودڵ ڕێکخستنی ئەپاچی و دانانی فایلی hostsی ویندۆزت بۆ دەنووسێت.",
			new[]
			{
				new InfoFact("پاشگر", ".poodle (هی Poodle خۆیەتی؛ ناوە کۆنەکانی .test هەر کار دەکەن)"),
				new InfoFact("ڕێکخستنی ئەپاچی", "apache\\conf\\extra\\httpd-vhosts.conf"),
				new InfoFact("فایلی hosts", "C:\\Windows\\System32\\drivers\\etc\\hosts"),
				new InfoFact("پێویستی", "ئەدمین، بۆ دەستکاریکردنی فایلی hosts"),
			},
			new[]
			{
				"بوخچەی پرۆژەکە هەڵبژێرە. بۆ Laravel، پودڵ خۆی ئاماژە بە public\\ دەکات - پێشکەشکردنی ڕەگی پرۆژەکە .envـەکەت ئاشکرا دەکات.",
				"ناوێک لە ناوی بوخچەکەوە پێشنیار دەکرێت و بە .poodle کۆتایی دێت؛ ئەگەر تەنها «shop» بنووسیت دەبێت بە shop.poodle. فایلی hosts وەڵامی ئەم ناوانە دەداتەوە، بۆیە پێویست ناکات لەسەر ئینتەرنێت هەبن. ئەگەر بە دەست لە براوسەر دەینووسیت، یەکەم جار بە http:// دەستپێبکە بۆ ئەوەی براوسەر وەک گەڕان سەیری نەکات.",
				"Add بپەستە. ئەپاچی ڕیستارت دەبێت، و براوسەر لەسەر ناوە نوێیەکە دەکرێتەوە.",
				"کردنەوەی هۆستێک سەرەتا ئەپاچی دەست پێ دەکات ئەگەر ڕانەوەستابێت - دۆمەینی لۆکاڵ تەنیا ناوێکە تا شتێک گوێی لێ بێت.",
			}),
	};

	private static readonly IReadOnlyList<InfoSection> Arabic = new[]
	{
		new InfoSection(
			"apache",
			"Apache",
			"خادم الويب. يستجيب لطلبات المتصفّح، ويشغّل ملفات PHP، وهو ما يجعل http://localhost وكل مضيف افتراضي قابلاً للوصول. لا شيء آخر هنا يقدّم صفحات ويب.",
			new[]
			{
				new InfoFact("العنوان", "http://localhost"),
				new InfoFact("المنفذ", "80 (HTTPS على 443)"),
				new InfoFact("مجلّد الموقع", "htdocs\\ داخل مجلّد Poodle"),
				new InfoFact("الإعدادات", "apache\\conf\\httpd.conf"),
				new InfoFact("السجل", "apache\\logs\\error.log"),
			},
			new[]
			{
				"ضع مجلّد مشروعك داخل htdocs، ثم افتح http://localhost/<المجلّد>.",
				"لاسم خاص بك بدلاً من ذلك، استخدم المضيفات الافتراضية.",
				"لا يعمل ملف .php إلا إذا كان PHP مربوطاً بـ Apache - صفحة PHP تُظهر الإصدار النشط.",
				"إذا لم يبدأ Apache، يعرض شريط الخطأ كلام Apache نفسه. السبب المعتاد أن المنفذ 80 محجوز من Skype أو IIS.",
			}),

		new InfoSection(
			"mysql",
			"MySQL / MariaDB",
			"قاعدة البيانات. تتصل بها مشاريعك عبر TCP، وتطّلع عليها من phpMyAdmin الذي يقدّمه خادم الويب المحدد (Apache أو Nginx أو Caddy).",
			new[]
			{
				new InfoFact("المضيف", "127.0.0.1"),
				new InfoFact("المنفذ", "3306"),
				new InfoFact("المستخدم", "root"),
				new InfoFact("كلمة المرور", "(فارغة افتراضياً)"),
				new InfoFact("phpMyAdmin", "http://localhost/phpmyadmin/"),
				new InfoFact("البيانات", "mysql\\data\\"),
			},
			new[]
			{
				"في ملف \u200E.env\u200E لـ Laravel:  DB_HOST=127.0.0.1  DB_PORT=3306  DB_USERNAME=root  DB_PASSWORD=",
				"أنشئ قاعدة بيانات في phpMyAdmin أولاً - لن ينشئها Laravel نيابةً عنك.",
				"استخدم 127.0.0.1 لا localhost: على ويندوز قد يتحوّل localhost إلى IPv6 فيفشل الاتصال دون رسالة مفيدة.",
				"لا تضع كلمة مرور لـ root ثم تنساها. هذه قاعدة بيانات تطوير؛ إن ضاعت ضاعت بياناتها معها.",
			}),

		new InfoSection(
			"filezilla",
			"FileZilla Server",
			"خادم FTP، لاختبار شيفرة الرفع والتنزيل مقابل نقطة FTP حقيقية دون المساس باستضافة حيّة.",
			new[]
			{
				new InfoFact("المضيف", "127.0.0.1"),
				new InfoFact("المنفذ", "21"),
				new InfoFact("منفذ الإدارة", "14148"),
				new InfoFact("المستخدمون", "يُضبطون في واجهة FileZilla"),
			},
			new[]
			{
				"شغّله من Poodle ثم اضغط Open لفتح نافذة إدارة FileZilla.",
				"أضف مستخدماً هناك وأعطه مجلّداً - التثبيت الجديد بلا مستخدمين، فلا أحد يستطيع الدخول بعد.",
				"اتصل بأي عميل FTP إلى 127.0.0.1 على المنفذ 21 بذلك المستخدم.",
				"إن لم يبدأ، فغالباً خدمة ويندوز لـ FileZilla تحجز المنفذ 21. يوقفها Poodle ويعطّلها متى استطاع.",
			}),

		new InfoSection(
			"tomcat",
			"Tomcat",
			"حاوية servlet لجافا، لتشغيل تطبيقات \u200E.war\u200E وصفحات JSP. منفصل تماماً عن Apache ويقدّم على منفذه الخاص.",
			new[]
			{
				new InfoFact("العنوان", "http://localhost:8080"),
				new InfoFact("منفذ الإيقاف", "8005"),
				new InfoFact("التطبيقات", "tomcat\\webapps\\"),
				new InfoFact("الإعدادات", "tomcat\\conf\\server.xml"),
				new InfoFact("يتطلّب", "جافا (JRE أو JDK)"),
			},
			new[]
			{
				"ضع ملف \u200E.war\u200E في tomcat\\webapps فيفكّه Tomcat ويقدّمه خلال ثوانٍ.",
				"مجلّد باسم myapp هناك يصبح http://localhost:8080/myapp.",
				"لا يبدأ Tomcat بلا جافا. يبحث Poodle عن نسخة مرفقة، ثم JAVA_HOME، ثم أي JDK مثبّت.",
				"يستغرق وقتاً أطول من غيره - قد يتجاوز البدء البارد عشرين ثانية.",
			}),

		new InfoSection(
			"mailpit",
			"Mailpit",
			"ملتقط بريد. يقبل أي رسالة يرسلها تطبيقك ويعرضها في صندوق وارد على الويب، لكنه لا يسلّم شيئاً إلى أي مكان - فخطأ في حلقة إرسال لا يمكن أن يصل إلى شخص حقيقي.",
			new[]
			{
				new InfoFact("مضيف SMTP", "127.0.0.1"),
				new InfoFact("منفذ SMTP", "1025"),
				new InfoFact("صندوق الوارد", "http://localhost:8025"),
				new InfoFact("المصادقة", "لا توجد - يقبل كل شيء"),
			},
			new[]
			{
				"في ملف \u200E.env\u200E لـ Laravel:  MAIL_MAILER=smtp  MAIL_HOST=127.0.0.1  MAIL_PORT=1025  MAIL_USERNAME=null  MAIL_PASSWORD=null",
				"أرسل البريد من تطبيقك كالمعتاد، ثم اضغط Open على بطاقة Mailpit لقراءته.",
				"المنفذ 1025 لا 25 عن قصد: المنافذ دون 1024 تحتاج صلاحيات مدير على ويندوز.",
				"لا يُرسَل شيء إلى عنوان حقيقي، وهذا هو المقصود - اختبر بعناوين عملاء حقيقية بأمان.",
			}),

		new InfoSection(
			"redis",
			"Redis",
			"مخزن مفتاح-قيمة في الذاكرة: المكان المعتاد للتخزين المؤقت والجلسات وطوابير المهام في أطر العمل. يستجيب في أقل من جزء من الألف من الثانية ويحفظ لقطة على القرص، فتبقى المفاتيح بعد الإيقاف.",
			new[]
			{
				new InfoFact("المضيف", "127.0.0.1"),
				new InfoFact("المنفذ", "6379"),
				new InfoFact("كلمة المرور", "لا يوجد (محلي فقط)"),
				new InfoFact("البيانات", "%LOCALAPPDATA%\\Poodle\\providers\\redis\\"),
				new InfoFact("الإعدادات", "redis.conf في المجلد نفسه"),
			},
			new[]
			{
				"في ملف .env في Laravel:  REDIS_HOST=127.0.0.1  REDIS_PORT=6379  CACHE_STORE=redis  SESSION_DRIVER=redis  QUEUE_CONNECTION=redis",
				"يتصل PHP به عبر إضافة phpredis أو حزمة predis (composer require predis/predis).",
				"زر الفتح في بطاقة Redis يشغّل redis-cli متصلاً به - جرّب  PING  أو  KEYS *.",
				"يستمع على 127.0.0.1 فقط، فلا يصل إليه شيء من خارج هذا الحاسوب.",
			}),

		new InfoSection(
			"vhosts",
			"المضيفات الافتراضية",
			"اسم خاص بمشروعك - myshop.poodle بدل localhost/myshop. يكتب Poodle إعدادات Apache ومدخل ملف hosts في ويندوز نيابةً عنك.",
			new[]
			{
				new InfoFact("اللاحقة", ".poodle (خاصة بـ Poodle؛ الأسماء القديمة \u200E.test\u200E تبقى تعمل)"),
				new InfoFact("إعدادات Apache", "apache\\conf\\extra\\httpd-vhosts.conf"),
				new InfoFact("ملف hosts", "C:\\Windows\\System32\\drivers\\etc\\hosts"),
				new InfoFact("يتطلّب", "صلاحيات مدير لتعديل ملف hosts"),
			},
			new[]
			{
				"اختر مجلّد المشروع. مع Laravel يوجّه Poodle الموقع إلى public\\ من تلقائه - تقديم جذر المشروع يكشف ملف \u200E.env\u200E.",
				"يُقترح اسم من اسم المجلّد وينتهي بـ \u200E.poodle\u200E؛ اكتب «shop» فقط ليصبح shop.poodle. يجيب ملف hosts عن هذه الأسماء فلا حاجة لوجودها على الإنترنت. عند كتابتها يدوياً في المتصفح ابدأ بـ http:// في المرة الأولى كي لا يعاملها المتصفح كبحث.",
				"اضغط Add. يُعاد تشغيل Apache ويفتح المتصفّح على الاسم الجديد.",
				"فتح مضيف يشغّل Apache أولاً إن لم يكن يعمل - النطاق المحلي مجرّد اسم حتى يستمع إليه شيء.",
			}),
	};
}
