using System.Text.Json;

namespace Blocker.Agent;

/// <summary>The agent's own strings for the block cards and the picture covers.
/// They are in English or Bangla, as the person chose in the app.</summary>
internal static class Msg
{
    /// <summary>Whether the person chose Bangla. The choice is read again at most
    /// every 15 seconds.</summary>
    private static bool Bangla
    {
        get
        {
            // Starts far in the past so the first read happens at once. A missing or broken file
            // keeps the last language, English at first.
            if (Environment.TickCount64 - _readAt > 15000)
            {
                _readAt = Environment.TickCount64;
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TeltaTecBlocker", "prefs.json")));
                    foreach (var p in doc.RootElement.EnumerateObject())
                        if (p.Name.Equals("lang", StringComparison.OrdinalIgnoreCase))
                            _lang = p.Value.GetString() ?? "en";
                }
                catch { }
            }
            return _lang == "bn";
        }
    }

    public static (string Title, string Body) Blocked => Bangla ? ("ব্লক করা হয়েছে", "আপনি এর চেয়ে অনেক শক্তিশালী। একটা গভীর শ্বাস নিন।") : ("Blocked for your good", "You are stronger than this. Take a deep breath.");
    public static (string Title, string Body) Short(string what) => Bangla ? (what + " বন্ধ আছে", "আপনার সময় মূল্যবান। মনোযোগ ধরে রাখুন।") : (what + " is blocked", "Your time is valuable. Stay focused.");
    public static (string Title, string Body) Started => Bangla ? ("সুরক্ষা চালু আছে", "TeltaTec Blocker এই পিসি পাহারা দিচ্ছে।") : ("Protection is on", "TeltaTec Blocker is guarding this PC.");
    public static (string Title, string Body) TelegramSearch => Bangla ? ("টেলিগ্রামে সার্চ বন্ধ", "TeltaTec Blocker টেলিগ্রামের সার্চ বন্ধ রেখেছে।") : ("Telegram search is off", "TeltaTec Blocker keeps search in Telegram turned off.");
    /// <summary>Shown when Telegram's "Show 18+ Content" was switched off again.</summary>
    public static (string Title, string Body) TelegramAdult => Bangla ? ("১৮+ কনটেন্ট বন্ধ থাকবে", "টেলিগ্রামের \"Show 18+ Content\" আবার বন্ধ করা হয়েছে।") : ("18+ content stays off", "Telegram's \"Show 18+ Content\" was switched off again.");
    /// <summary>What the picture-protection panel says where a picture was
    /// covered.</summary>
    public static string Blurred => Bangla ? "TeltaTec Blocker ঢেকে দিয়েছে" : "Hidden by TeltaTec Blocker";
    /// <summary>The panel's second line.</summary>
    public static string BlurredKind => Bangla ? "আপনার চোখ ও মনের সুরক্ষায়" : "Protecting your eyes and your peace of mind";

    private static string _lang = "en";
    private static long _readAt = -100000;
}
