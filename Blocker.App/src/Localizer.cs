/*
 * Holds a fixed set of English and Bangla UI strings keyed by dotted identifiers, and a single
 * lookup that picks the text for the current language. Translate reads the shared static Lang
 * field on every call, so setting Lang changes the result of every later lookup. Lookup order is
 * Bangla first when selected, then English, then the key itself, so a caller always gets a
 * non-null string back for any non-null key. The tables are built once when the class is first
 * used and are only read after that.
 */
namespace Blocker.App;

/// <summary>
/// Small translation table. English and Bangla. Missing keys fall back to English.
/// </summary>
public static class Localizer
{
    /// <summary>
    /// Process-wide language switch read by every Translate call, with no locking. Only the exact
    /// lowercase value "bn" selects Bangla. Any other value, including "BN", "bn-BD" or null, gives
    /// English, because the check is a plain ordinal string equality. Strings a caller already
    /// fetched are ordinary return values, so changing this field does not alter text obtained
    /// earlier.
    /// </summary>
    public static string Lang = "en"; // "en" or "bn"

    /// <summary>
    /// Looks up the key in up to two tables. When Lang is "bn" and Bn has the key, that value wins.
    /// Otherwise English is tried, and a key missing there is returned unchanged. For example, with
    /// Lang "en", "nav.set" gives "Settings", while an unknown "foo.bar" gives "foo.bar" in either
    /// language. Both lookups use the dictionaries' default ordinal, case-sensitive comparer, so
    /// "Nav.Set" is treated as unknown. A null key makes the dictionary lookup throw
    /// ArgumentNullException. Templates such as "req.times" come back unformatted ("sent {0}
    /// times"), so the caller must run string.Format itself.
    /// </summary>
    public static string Translate(string key) =>
        (Lang == "bn" && Bn.TryGetValue(key, out var b)) ? b : En.GetValueOrDefault(key, key);

    /// <summary>
    /// English table and final fallback for every key. Keys are grouped by a dotted prefix for the
    /// screen or feature, such as nav, login, dash, s, kw, req, partner, set, uninstall, web and
    /// ago. A ".d" or ".t" suffix holds the longer description shown under a title, and ".free" or
    /// ".premium" suffixes hold plan-specific variants of the same message. The initializer assigns
    /// through the indexer, so a repeated key silently keeps the last value instead of throwing at
    /// startup. "\n\n" inside a value is a real paragraph break in the displayed text. Every key
    /// used by the UI should exist here, or the raw key will show when Bangla lacks it too.
    /// </summary>
    static readonly Dictionary<string, string> En = new()
    {
        // navigation
        ["nav.dash"] = "Home", ["nav.prot"] = "Protection", ["nav.kw"] = "Keywords",
        ["nav.req"] = "Requests", ["nav.partner"] = "Partner", ["nav.log"] = "Activity", ["nav.set"] = "Settings",

        // login
        ["login.title"] = "Welcome back", ["login.sub"] = "Sign in with your TeltaTec account.",
        ["login.email"] = "Email or username", ["login.pass"] = "Password", ["login.btn"] = "Sign in",

        // dashboard
        ["dash.protected"] = "Protection is on",
        ["dash.off"] = "Protection is partly off",
        ["dash.signedout"] = "Sign in to start protection",
        ["dash.blocked"] = "Blocked today",
        ["dash.plan"] = "Plan",
        ["dash.premium"] = "Premium: settings are locked and need your partner's approval",
        ["dash.free"] = "Free: you can change any setting yourself",
        ["dash.offline"] = "Works offline until",
        ["dash.keywords"] = "Keywords",

        // protection page
        ["prot.title"] = "Protection settings",
        ["prot.locked"] = "Locked. Your partner must approve changes.",

        // settings switches
        ["s.dns"] = "Safe DNS filter",
        ["s.dns.d"] = "Blocks adult sites on every browser and app (Cloudflare Family).",
        ["s.hosts"] = "Adult website list",
        ["s.hosts.d"] = "A second block-list that can't be skipped by changing DNS.",
        ["s.policy"] = "Browser protection",
        ["s.policy.d"] = "Safe search, no private windows, no secure-DNS bypass in Chrome, Edge, Brave and Firefox.",
        ["s.yt_shorts"] = "YouTube Shorts",
        ["s.yt_shorts.d"] = "Hides and blocks Shorts.",
        ["s.fb_reels"] = "Facebook Reels",
        ["s.fb_reels.d"] = "Hides and blocks Reels and short videos.",
        ["s.ig_reels"] = "Instagram Reels",
        ["s.ig_reels.d"] = "Hides and blocks Reels.",
        ["s.tiktok"] = "TikTok",
        ["s.tiktok.d"] = "Blocks TikTok videos. Ads Manager and Business Center stay open.",
        ["s.blur"] = "Blur adult content",
        ["s.blur.d"] = "Blurs adult images and videos on screen, in any browser or app (on-device AI, nothing is uploaded).",
        ["s.keywords"] = "Keyword filter",
        ["s.keywords.d"] = "Deletes blocked words as you type, in any app and browser, and blocks addresses that contain them.",

        // keywords
        ["kw.title"] = "Keywords",
        ["kw.add"] = "Add",
        ["kw.hint"] = "Add a word to block",
        ["kw.search"] = "Search",
        ["kw.delete"] = "Delete",
        ["kw.request"] = "Request delete",

        // requests
        ["req.title"] = "Requests",
        ["req.none"] = "No requests yet.",

        // home readiness views
        ["loading"] = "Loading your protection status…",
        ["req.times"] = "sent {0} times",
        ["req.apply"] = "Apply now",
        ["req.refresh"] = "Refresh",
        ["req.dialog.title"] = "Ask your partner",
        ["req.dialog.reason"] = "Why do you need this? (your partner will read it)",
        ["req.dialog.minutes"] = "For how long?",
        ["req.dialog.send"] = "Send request",
        ["req.dialog.cancel"] = "Cancel",
        ["req.sent"] = "Request sent through TeltaTec. Your partner can approve it there. Press Refresh to see the answer.",
        ["req.confirm"] = "Your accountability partner will be asked to allow this. Nothing changes until they approve.",
        ["req.waiting"] = "Waiting for partner",
        ["req.approved"] = "Approved",
        ["req.how"] = "Requests go through your TeltaTec account. When your partner approves, protection follows the server.",
        ["req.synced"] = "last checked",
        ["group.shortform"] = "Short videos (YouTube Shorts, Facebook/Instagram Reels, TikTok)",
        ["group.accessibility"] = "Content protection (DNS, websites, browser policy, keywords, blur)",
        ["kw.empty"] = "You have not added any keywords yet. TeltaTec's built-in list is always active in the background.",
        ["partner.server"] = "Taken from your TeltaTec account.",
        ["partner.add.btn"] = "Set up partner protection",
        ["partner.add2"] = "Add accountability partner",
        ["partner.add.note"] = "Leave the email empty to use TeltaTec's default partner.",

        // partner
        ["partner.title"] = "Accountability partner",
        ["partner.none"] = "No partner is set up on your account yet.",
        ["partner.email"] = "Your partner",
        ["partner.how"] = "When you ask to turn a locked setting off, the request is created on your TeltaTec account and your partner decides there. When they approve, this PC follows the server automatically. Turning protection back on is always instant.",

        // log
        ["log.title"] = "Activity",
        ["log.priv"] = "We never record what you type or see. Only protection events are listed here.",

        // settings page
        ["set.title"] = "Settings",
        ["set.theme"] = "Theme", ["set.light"] = "Light", ["set.dark"] = "Dark",
        ["set.lang"] = "Language",
        ["set.start"] = "Start with Windows",
        ["set.privacy"] = "Privacy",
        ["set.privacy.t"] = "Everything is checked on this PC only. While you type, the last few letters are compared with your word list (never saved or sent). The browser address and a picture of your front window are checked on this PC to block short videos and blur adult content. Nothing you type or see is stored or uploaded. Your partner only sees your requests on TeltaTec.",
        ["set.signout"] = "Sign out",
        ["set.uninstall"] = "Uninstall",
        ["set.uninstall.t"] = "Uninstall works only while Uninstall protection is OFF (see Protection).",
        ["set.uninstall.btn"] = "Uninstall TeltaTec Blocker",
        ["set.uninstall.run"] = "Approved: run uninstaller",

        // account and generic
        ["svc.down"] = "The protection service isn't running. Reinstall or restart your PC.",
        ["ok"] = "OK",
        ["err"] = "Something went wrong.",
        ["home.good"] = "You are protected", ["home.partial"] = "Some protection is off",
        ["home.plan.premium"] = "Premium: your partner approves any change.",
        ["home.plan.free"] = "Free: you can change anything yourself.",
        ["home.blocked"] = "Blocked today",
        ["home.partner"] = "Your accountability partner",
        ["home.partner.how"] = "Taken from your TeltaTec account. To turn protection off you ask them first.",
        ["home.requests"] = "Requests to your partner", ["home.account"] = "Account",
        ["group.content"] = "Adult content protection",
        ["group.content.d"] = "Safe internet (DNS), adult website list, safe browser settings, bad-word filter and blur for adult images and videos.",
        ["group.short"] = "Short videos",
        ["group.short.d"] = "Blocks YouTube Shorts, Facebook and Instagram Reels, and TikTok.",
        ["uninstall.title"] = "Uninstall protection",
        ["uninstall.desc.free"] = "When ON, TeltaTec Blocker can't be uninstalled or stopped. Turn it OFF first if you want to remove it.",
        ["uninstall.desc.premium"] = "When ON, TeltaTec Blocker can't be uninstalled or stopped. To turn it OFF you send a request and your partner must approve it.",
        ["uninstall.blocked.free"] = "Uninstall protection is ON.\n\nTo uninstall, open Protection and turn Uninstall protection OFF first.",
        ["uninstall.blocked.premium"] = "Uninstall protection is ON.\n\nOpen Protection and switch Uninstall protection OFF. That sends a request to your accountability partner. After they approve it, press Refresh and uninstall.",
        ["srv.title"] = "Server connection", ["srv.test"] = "Test connection", ["srv.testing"] = "Testing...",
        ["srv.app"] = "This app", ["srv.service"] = "Protection service",
        ["login.signing"] = "Signing in...",
        ["home.loading"] = "Loading your settings from TeltaTec...",
        ["signout.blocked.free"] = "Uninstall protection is ON, so you can't sign out.\n\nOpen Protection and turn Uninstall protection OFF first.",
        ["signout.blocked.premium"] = "Uninstall protection is ON, so you can't sign out.\n\nOpen Protection and switch Uninstall protection OFF (your partner must approve). After that you can sign out.",
        ["dlg.ok"] = "OK", ["dlg.send"] = "Send request", ["dlg.openprot"] = "Open Protection", ["dlg.close"] = "Close",
        ["err.title"] = "Something went wrong",
        ["signout.title"] = "Sign out is locked",
        ["uninstall.blocked.title"] = "Uninstall is locked",
        ["uninstaller.missing"] = "The uninstaller was not found next to the app.",
        ["ago.now"] = "just now", ["ago.min"] = "min ago", ["ago.hour"] = "h ago", ["ago.day"] = "days ago",

        // account and social login
        ["login.or"] = "or",
        ["login.google"] = "Continue with Google",
        ["login.apple"] = "Continue with Apple",
        ["login.facebook"] = "Continue with Facebook",
        ["web.title.facebook"] = "Sign in with Facebook",
        ["web.title.google"] = "Sign in with Google",
        ["web.title.apple"] = "Sign in with Apple",
        ["web.title.any"] = "Sign in",
        ["web.sub"] = "This is the TeltaTec login page. Nothing is saved in this window.",
        ["web.loading"] = "Opening the TeltaTec sign-in...",
        ["web.error"] = "The sign-in page could not be opened. Check your internet connection (Settings > Test connection).",
        ["web.norun.title"] = "One more thing is needed",
        ["web.norun"] = "Google, Apple and Facebook sign-in use Microsoft Edge WebView2, which is not installed on this PC. Install it from the link below, then try again. You can still sign in with email and password.",
        ["on"] = "On", ["off"] = "Off",
        ["kw.help"] = "Add words you want blocked while you type, search or browse. TeltaTec's own list is always active too.",
        ["offline.warn"] = "You're offline. Your last verified plan is still being enforced.",
        ["login.create"] = "Create a free account",
        ["login.noacct"] = "New here?",
        ["dash.name"] = "Account", ["dash.package"] = "Package", ["dash.expiry"] = "Expiry",
        ["dash.expiry.na"] = "Shown on teltatec.com (the app can't read it)",
        ["dash.upgrade"] = "Upgrade to Premium to lock your protection with a partner.",
        ["partner.premium"] = "Accountability partner is a Premium feature.",
        ["partner.upgrade"] = "Upgrade or renew on teltatec.com to use it.",
        ["partner.invite.label"] = "Partner's email",
        ["partner.invite.btn"] = "Send invitation",
        ["partner.pending"] = "Invitation pending",
        ["partner.active"] = "Active partner",
        ["partner.resend"] = "Resend",
        ["partner.revoke"] = "Withdraw invitation",
        ["partner.remove"] = "Ask to remove partner",
        ["partner.default"] = "No personal partner yet. Requests currently go to TeltaTec's default partner:",
        ["partner.sees"] = "What your partner can see",
        ["partner.sees.t"] = "The requests you send them. They decide on TeltaTec.",
        ["partner.cannot"] = "What they can never see",
        ["partner.cannot.t"] = "Your password, sign-in token, payment details, browsing history, typed text, keywords or settings.",
        ["partner.remove.note"] = "Removing an active partner needs their approval, so protection can't be switched off by changing partners.",
        ["partner.expires"] = "Invitation expires",
    };

    /// <summary>
    /// Bangla table, consulted only when Lang is "bn". It uses the same keys as the English table,
    /// and any key left out here falls back to the English text instead of the key name. Like the
    /// English table, it is filled through the indexer, so a duplicated key overwrites quietly.
    /// Placeholders such as "{0}" in "req.times" must be kept exactly, even when word order moves
    /// them, because callers format the English and Bangla templates the same way. Technical terms
    /// and button names such as DNS, Refresh and WebView2 stay in Latin script inside otherwise
    /// Bangla sentences.
    /// </summary>
    static readonly Dictionary<string, string> Bn = new()
    {
        // navigation
        ["nav.dash"] = "হোম", ["nav.prot"] = "সুরক্ষা", ["nav.kw"] = "কিওয়ার্ড",
        ["nav.req"] = "অনুরোধ", ["nav.partner"] = "পার্টনার", ["nav.log"] = "কার্যক্রম", ["nav.set"] = "সেটিংস",

        // login
        ["login.title"] = "স্বাগতম", ["login.sub"] = "আপনার TeltaTec অ্যাকাউন্ট দিয়ে সাইন ইন করুন।",
        ["login.email"] = "ইমেইল বা ইউজারনেম", ["login.pass"] = "পাসওয়ার্ড", ["login.btn"] = "সাইন ইন",

        // dashboard
        ["dash.protected"] = "সুরক্ষা চালু আছে",
        ["dash.off"] = "সুরক্ষার কিছু অংশ বন্ধ",
        ["dash.signedout"] = "সুরক্ষা শুরু করতে সাইন ইন করুন",
        ["dash.blocked"] = "আজ ব্লক হয়েছে",
        ["dash.plan"] = "প্ল্যান",
        ["dash.premium"] = "প্রিমিয়াম: সেটিংস লক করা, পার্টনারের অনুমতি লাগবে",
        ["dash.free"] = "ফ্রি: সব সেটিংস আপনি নিজেই বদলাতে পারবেন",
        ["dash.offline"] = "অফলাইনে চলবে",
        ["dash.keywords"] = "কিওয়ার্ড",

        // protection page
        ["prot.title"] = "সুরক্ষার সেটিংস",
        ["prot.locked"] = "লক করা। পরিবর্তনে পার্টনারের অনুমতি লাগবে।",

        // settings switches
        ["s.dns"] = "নিরাপদ DNS ফিল্টার",
        ["s.dns.d"] = "সব ব্রাউজার ও অ্যাপে অ্যাডাল্ট সাইট ব্লক করে (Cloudflare Family)।",
        ["s.hosts"] = "অ্যাডাল্ট ওয়েবসাইট তালিকা",
        ["s.hosts.d"] = "দ্বিতীয় ব্লক-লিস্ট, DNS বদলালেও কাজ করে।",
        ["s.policy"] = "ব্রাউজার সুরক্ষা",
        ["s.policy.d"] = "সেফ সার্চ, প্রাইভেট উইন্ডো বন্ধ, Chrome, Edge, Brave, Firefox-এ।",
        ["s.yt_shorts"] = "ইউটিউব শর্টস",
        ["s.yt_shorts.d"] = "শর্টস লুকায় ও ব্লক করে।",
        ["s.fb_reels"] = "ফেসবুক রিলস",
        ["s.fb_reels.d"] = "রিলস ও ছোট ভিডিও ব্লক করে।",
        ["s.ig_reels"] = "ইনস্টাগ্রাম রিলস",
        ["s.ig_reels.d"] = "রিলস ব্লক করে।",
        ["s.tiktok"] = "টিকটক",
        ["s.tiktok.d"] = "টিকটকের ভিডিও ব্লক করে। Ads Manager ও Business Center খোলা থাকে।",
        ["s.blur"] = "অশ্লীল কনটেন্ট ব্লার",
        ["s.blur.d"] = "যেকোনো ব্রাউজার বা অ্যাপে অশ্লীল ছবি ও ভিডিও ব্লার করে (ডিভাইসেই এআই, কিছু আপলোড হয় না)।",
        ["s.keywords"] = "কিওয়ার্ড ফিল্টার",
        ["s.keywords.d"] = "ব্লক করা শব্দ থাকলে সার্চ ও পেজ থামায়।",

        // keywords
        ["kw.title"] = "কিওয়ার্ড",
        ["kw.add"] = "যোগ করুন",
        ["kw.hint"] = "ব্লক করার শব্দ লিখুন",
        ["kw.search"] = "খুঁজুন",
        ["kw.delete"] = "মুছুন",
        ["kw.request"] = "মুছতে অনুরোধ",

        // requests
        ["req.title"] = "অনুরোধ",
        ["req.none"] = "এখনো কোনো অনুরোধ নেই।",

        // home readiness views
        ["loading"] = "আপনার সুরক্ষার অবস্থা লোড হচ্ছে…",
        ["req.times"] = "{0} বার পাঠানো হয়েছে",
        ["req.apply"] = "এখনই প্রয়োগ করুন",
        ["req.refresh"] = "রিফ্রেশ",
        ["req.dialog.title"] = "পার্টনারকে জিজ্ঞেস করুন",
        ["req.dialog.reason"] = "কেন দরকার? (পার্টনার পড়বেন)",
        ["req.dialog.minutes"] = "কতক্ষণের জন্য?",
        ["req.dialog.send"] = "অনুরোধ পাঠান",
        ["req.dialog.cancel"] = "বাতিল",
        ["req.sent"] = "TeltaTec এর মাধ্যমে অনুরোধ পাঠানো হয়েছে। পার্টনার সেখানে অনুমোদন দিতে পারবেন। উত্তর দেখতে Refresh চাপুন।",
        ["req.confirm"] = "আপনার অ্যাকাউন্টেবিলিটি পার্টনারের কাছে অনুমতি চাওয়া হবে। তিনি অনুমোদন না দেওয়া পর্যন্ত কিছু বদলাবে না।",
        ["req.waiting"] = "পার্টনারের অপেক্ষায়",
        ["req.approved"] = "অনুমোদিত",
        ["req.how"] = "অনুরোধ আপনার TeltaTec অ্যাকাউন্টের মাধ্যমে যায়। পার্টনার অনুমোদন দিলে সুরক্ষা সার্ভার অনুযায়ী চলে।",
        ["req.synced"] = "সর্বশেষ চেক",
        ["group.shortform"] = "শর্ট ভিডিও (ইউটিউব শর্টস, ফেসবুক/ইনস্টাগ্রাম রিলস, টিকটক)",
        ["group.accessibility"] = "কনটেন্ট সুরক্ষা (DNS, ওয়েবসাইট, ব্রাউজার পলিসি, কিওয়ার্ড, ব্লার)",
        ["kw.empty"] = "আপনি এখনো কোনো কিওয়ার্ড যোগ করেননি। TeltaTec এর বিল্ট-ইন তালিকা সবসময় ব্যাকগ্রাউন্ডে চালু থাকে।",
        ["partner.server"] = "আপনার TeltaTec অ্যাকাউন্ট থেকে নেওয়া।",
        ["partner.add.btn"] = "পার্টনার সুরক্ষা চালু করুন",
        ["partner.add2"] = "অ্যাকাউন্টেবিলিটি পার্টনার যোগ করুন",
        ["partner.add.note"] = "ইমেইল ফাঁকা রাখলে TeltaTec এর ডিফল্ট পার্টনার ব্যবহার হবে।",

        // partner
        ["partner.title"] = "অ্যাকাউন্টেবিলিটি পার্টনার",
        ["partner.none"] = "আপনার অ্যাকাউন্টে এখনো পার্টনার সেট করা নেই।",
        ["partner.email"] = "আপনার পার্টনার",
        ["partner.how"] = "লক করা সেটিং বন্ধ করতে চাইলে অনুরোধ আপনার TeltaTec অ্যাকাউন্টে তৈরি হয়, পার্টনার সেখানেই সিদ্ধান্ত নেন। অনুমোদন দিলে এই পিসি আপনাআপনি সার্ভার অনুযায়ী চলে। সুরক্ষা আবার চালু করা সবসময় সঙ্গে সঙ্গে হয়।",

        // log
        ["log.title"] = "কার্যক্রম",
        ["log.priv"] = "আপনি কী টাইপ করেন বা দেখেন তা আমরা কখনো রেকর্ড করি না। এখানে শুধু সুরক্ষার ঘটনা থাকে।",

        // settings page
        ["set.title"] = "সেটিংস",
        ["set.theme"] = "থিম", ["set.light"] = "লাইট", ["set.dark"] = "ডার্ক",
        ["set.lang"] = "ভাষা",
        ["set.start"] = "উইন্ডোজ চালু হলে শুরু হবে",
        ["set.privacy"] = "গোপনীয়তা",
        ["set.privacy.t"] = "সব কিছু শুধু এই পিসিতেই যাচাই হয়। টাইপ করার সময় শেষ কয়েকটা অক্ষর আপনার শব্দ-তালিকার সাথে মেলানো হয় (সেভ বা পাঠানো হয় না)। ব্রাউজারের ঠিকানা এবং সামনের উইন্ডোর ছবি পিসিতেই যাচাই হয়, শর্ট ভিডিও আটকাতে ও অশ্লীল কনটেন্ট ব্লার করতে। আপনি যা টাইপ করেন বা দেখেন তা সেভ বা আপলোড হয় না। পার্টনার শুধু TeltaTec এ আপনার অনুরোধ দেখেন।",
        ["set.signout"] = "সাইন আউট",
        ["set.uninstall"] = "আনইনস্টল",
        ["set.uninstall.t"] = "আনইনস্টল প্রটেকশন বন্ধ থাকলেই আনইনস্টল করা যায় (সুরক্ষা ট্যাব দেখুন)।",
        ["set.uninstall.btn"] = "TeltaTec Blocker আনইনস্টল",
        ["set.uninstall.run"] = "অনুমোদিত: আনইনস্টলার চালান",

        // account and generic
        ["svc.down"] = "সুরক্ষা সার্ভিস চালু নেই। আবার ইনস্টল করুন বা পিসি রিস্টার্ট দিন।",
        ["ok"] = "ঠিক আছে",
        ["err"] = "কিছু একটা ভুল হয়েছে।",
        ["home.good"] = "আপনি সুরক্ষিত আছেন", ["home.partial"] = "কিছু সুরক্ষা বন্ধ আছে",
        ["home.plan.premium"] = "প্রিমিয়াম: যেকোনো পরিবর্তনে পার্টনারের অনুমতি লাগে।",
        ["home.plan.free"] = "ফ্রি: সব কিছু আপনি নিজেই বদলাতে পারবেন।",
        ["home.blocked"] = "আজ ব্লক হয়েছে",
        ["home.partner"] = "আপনার অ্যাকাউন্টেবিলিটি পার্টনার",
        ["home.partner.how"] = "আপনার TeltaTec অ্যাকাউন্ট থেকে নেওয়া। সুরক্ষা বন্ধ করতে আগে তাঁকে জিজ্ঞেস করতে হয়।",
        ["home.requests"] = "পার্টনারের কাছে অনুরোধ", ["home.account"] = "অ্যাকাউন্ট",
        ["group.content"] = "অশ্লীল কনটেন্ট সুরক্ষা",
        ["group.content.d"] = "নিরাপদ ইন্টারনেট (DNS), অ্যাডাল্ট ওয়েবসাইট তালিকা, নিরাপদ ব্রাউজার সেটিংস, খারাপ শব্দ ফিল্টার এবং অশ্লীল ছবি ও ভিডিও ব্লার।",
        ["group.short"] = "শর্ট ভিডিও",
        ["group.short.d"] = "ইউটিউব শর্টস, ফেসবুক ও ইনস্টাগ্রাম রিলস এবং টিকটক বন্ধ রাখে।",
        ["uninstall.title"] = "আনইনস্টল প্রটেকশন",
        ["uninstall.desc.free"] = "চালু থাকলে TeltaTec Blocker আনইনস্টল বা বন্ধ করা যায় না। সরাতে চাইলে আগে এটা বন্ধ করুন।",
        ["uninstall.desc.premium"] = "চালু থাকলে TeltaTec Blocker আনইনস্টল বা বন্ধ করা যায় না। বন্ধ করতে অনুরোধ পাঠাতে হবে এবং পার্টনারকে অনুমোদন দিতে হবে।",
        ["uninstall.blocked.free"] = "আনইনস্টল প্রটেকশন চালু আছে।\n\nআনইনস্টল করতে আগে \"সুরক্ষা\" ট্যাবে গিয়ে আনইনস্টল প্রটেকশন বন্ধ করুন।",
        ["uninstall.blocked.premium"] = "আনইনস্টল প্রটেকশন চালু আছে।\n\n\"সুরক্ষা\" ট্যাবে আনইনস্টল প্রটেকশন বন্ধ করুন। এতে পার্টনারের কাছে অনুরোধ যাবে। তিনি অনুমোদন দিলে Refresh চেপে আনইনস্টল করুন।",
        ["srv.title"] = "সার্ভারের সংযোগ", ["srv.test"] = "সংযোগ পরীক্ষা করুন", ["srv.testing"] = "পরীক্ষা চলছে...",
        ["srv.app"] = "এই অ্যাপ", ["srv.service"] = "সুরক্ষা সার্ভিস",
        ["login.signing"] = "সাইন ইন হচ্ছে...",
        ["home.loading"] = "TeltaTec থেকে আপনার সেটিংস আনা হচ্ছে...",
        ["signout.blocked.free"] = "আনইনস্টল প্রটেকশন চালু আছে, তাই সাইন আউট করা যাবে না।\n\n\"সুরক্ষা\" ট্যাবে গিয়ে আগে আনইনস্টল প্রটেকশন বন্ধ করুন।",
        ["signout.blocked.premium"] = "আনইনস্টল প্রটেকশন চালু আছে, তাই সাইন আউট করা যাবে না।\n\n\"সুরক্ষা\" ট্যাবে আনইনস্টল প্রটেকশন বন্ধ করুন (পার্টনারের অনুমোদন লাগবে)। এরপর সাইন আউট করা যাবে।",
        ["dlg.ok"] = "ঠিক আছে", ["dlg.send"] = "অনুরোধ পাঠান", ["dlg.openprot"] = "সুরক্ষা ট্যাব খুলুন", ["dlg.close"] = "বন্ধ করুন",
        ["err.title"] = "কিছু একটা ভুল হয়েছে",
        ["signout.title"] = "সাইন আউট লক করা",
        ["uninstall.blocked.title"] = "আনইনস্টল লক করা",
        ["uninstaller.missing"] = "অ্যাপের পাশে আনইনস্টলার পাওয়া যায়নি।",
        ["ago.now"] = "এইমাত্র", ["ago.min"] = "মিনিট আগে", ["ago.hour"] = "ঘণ্টা আগে", ["ago.day"] = "দিন আগে",
        ["login.or"] = "অথবা",
        ["login.google"] = "Google দিয়ে চালিয়ে যান",
        ["login.apple"] = "Apple দিয়ে চালিয়ে যান",
        ["login.facebook"] = "Facebook দিয়ে চালিয়ে যান",
        ["web.title.facebook"] = "Facebook দিয়ে সাইন ইন",
        ["web.title.google"] = "Google দিয়ে সাইন ইন",
        ["web.title.apple"] = "Apple দিয়ে সাইন ইন",
        ["web.title.any"] = "সাইন ইন",
        ["web.sub"] = "এটা TeltaTec এর লগইন পেজ। এই উইন্ডোতে কিছু সেভ হয় না।",
        ["web.loading"] = "TeltaTec সাইন-ইন খোলা হচ্ছে...",
        ["web.error"] = "সাইন-ইন পেজ খোলা যায়নি। ইন্টারনেট সংযোগ দেখুন (সেটিংস > সংযোগ পরীক্ষা করুন)।",
        ["web.norun.title"] = "আরেকটা জিনিস লাগবে",
        ["web.norun"] = "Google, Apple ও Facebook সাইন-ইন Microsoft Edge WebView2 ব্যবহার করে, যা এই পিসিতে নেই। নিচের লিংক থেকে ইনস্টল করে আবার চেষ্টা করুন। ইমেইল ও পাসওয়ার্ডে সাইন ইন এখনো করা যাবে।",
        ["on"] = "চালু", ["off"] = "বন্ধ",
        ["kw.help"] = "টাইপ, সার্চ বা ব্রাউজ করার সময় যেসব শব্দ ব্লক করতে চান সেগুলো যোগ করুন। TeltaTec এর নিজস্ব তালিকাও সবসময় চালু থাকে।",
        ["offline.warn"] = "আপনি অফলাইনে আছেন। সর্বশেষ যাচাই করা প্ল্যান অনুযায়ীই সুরক্ষা চলছে।",
        ["login.create"] = "নতুন অ্যাকাউন্ট খুলুন",
        ["login.noacct"] = "নতুন?",
        ["dash.name"] = "অ্যাকাউন্ট", ["dash.package"] = "প্যাকেজ", ["dash.expiry"] = "মেয়াদ",
        ["dash.expiry.na"] = "teltatec.com এ দেখুন (অ্যাপ পড়তে পারে না)",
        ["dash.upgrade"] = "পার্টনারের সাথে সুরক্ষা লক করতে প্রিমিয়ামে আপগ্রেড করুন।",
        ["partner.premium"] = "অ্যাকাউন্টেবিলিটি পার্টনার একটি প্রিমিয়াম সুবিধা।",
        ["partner.upgrade"] = "ব্যবহার করতে teltatec.com এ আপগ্রেড বা নবায়ন করুন।",
        ["partner.invite.label"] = "পার্টনারের ইমেইল",
        ["partner.invite.btn"] = "আমন্ত্রণ পাঠান",
        ["partner.pending"] = "আমন্ত্রণ অপেক্ষমাণ",
        ["partner.active"] = "সক্রিয় পার্টনার",
        ["partner.resend"] = "আবার পাঠান",
        ["partner.revoke"] = "আমন্ত্রণ প্রত্যাহার",
        ["partner.remove"] = "পার্টনার সরাতে অনুরোধ",
        ["partner.default"] = "এখনো ব্যক্তিগত পার্টনার নেই। অনুরোধ এখন TeltaTec এর ডিফল্ট পার্টনারের কাছে যায়:",
        ["partner.sees"] = "পার্টনার যা দেখতে পারেন",
        ["partner.sees.t"] = "আপনার পাঠানো অনুরোধ। তিনি TeltaTec এ সিদ্ধান্ত নেন।",
        ["partner.cannot"] = "যা তিনি কখনো দেখতে পারেন না",
        ["partner.cannot.t"] = "আপনার পাসওয়ার্ড, সাইন-ইন টোকেন, পেমেন্টের তথ্য, ব্রাউজিং ইতিহাস, টাইপ করা লেখা, কিওয়ার্ড বা সেটিংস।",
        ["partner.remove.note"] = "সক্রিয় পার্টনার সরাতে তাঁর অনুমতি লাগে, যাতে পার্টনার বদলে সুরক্ষা বন্ধ করা না যায়।",
        ["partner.expires"] = "আমন্ত্রণের মেয়াদ",
    };
}
