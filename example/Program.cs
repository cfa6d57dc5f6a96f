/*
 * The start: does the game's part for the mod and no more, against the game stand-in and the chat
 * server stand-in. It loads the mod, fills its settings through the settings dialog, starts a game
 * with two close colonists, presses 生成支线任务 in RimTalk's persona editor and ticks until the
 * first quest's site and letter exist.
 *
 *     dotnet run --project example -- http://127.0.0.1:PORT/v1/chat/completions KEY
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using RimTalk.Data;
using RimTalk.UI;
using RimWorld;
using SmartQuestGenerator;
using Verse;

string address = args.Length > 0 ? args[0] : "http://127.0.0.1:5071/v1/chat/completions";
string key = args.Length > 1 ? args[1] : "sk-example";

string root = AppContext.BaseDirectory;
while (!File.Exists(Path.Combine(root, "About", "About.xml"))) root = Path.GetDirectoryName(root);
LoadedModManager.ConfigFolder = Path.Combine(Path.GetTempPath(), "sqg-example-" + Guid.NewGuid().ToString("N"));
LoadedModManager.LoadMod(root, typeof(SmartQuestGeneratorMod).Assembly);

// The player fills the mod settings and closes the dialog, which writes them.
var dialog = new Dialog_ModSettings(LoadedModManager.GetMod<SmartQuestGeneratorMod>());
Find.WindowStack.Add(dialog);
UIInput.Click("自定义API");
UIInput.Type("API Key:", key);
UIInput.Type("API地址:", address);
UIInput.Type("模型名称:", "example-model");
UIInput.Frame();
Find.WindowStack.TryRemove(dialog);

// A new game with two colonists close to each other.
Host.NewGame();
var colonist = Host.MakeColonist("阿明");
var partner = Host.MakeColonist("小雪", Gender.Female);
Host.Relate(colonist, partner, PawnRelationDefOf.Lover, 80, 75);
PersonaService.SetPersonality(colonist, "沉默寡言的老兵，习惯独自承担一切。");
PersonaService.SetPersonality(partner, "温柔而固执的医生，总能看穿别人的心事。");

// The player presses 生成支线任务 in the persona editor; the game ticks on.
var editor = new PersonaEditorWindow(colonist);
Find.WindowStack.Add(editor);
UIInput.Click("生成支线任务");
UIInput.Frame();
var clock = Stopwatch.StartNew();
while (Find.LetterStack.LettersListForReading.Count == 0 && clock.Elapsed < TimeSpan.FromMinutes(2))
{
    Host.Tick(60);
    System.Threading.Thread.Sleep(50);
}
editor.Close();

Console.WriteLine("\n== 消息 ==");
Messages.Snapshot().ForEach(Console.WriteLine);
Console.WriteLine("\n== 信件 ==");
foreach (var letter in Find.LetterStack.LettersListForReading) Console.WriteLine(letter.label + "\n" + letter.text + "\n");
Console.WriteLine("== 世界地图上的站点 ==");
foreach (var site in Find.WorldObjects.AllWorldObjects.OfType<RimWorld.Planet.Site>()) Console.WriteLine($"{site.Label} @ {(int)site.Tile}");
Console.WriteLine("\n== 支线任务标签页 ==");
MainTabsRoot.ToggleTab(DefDatabase<MainButtonDef>.GetNamed("SmartQuests"));
UIInput.Frame();
UIInput.Drawn.ForEach(Console.WriteLine);
return Find.LetterStack.LettersListForReading.Count > 0 ? 0 : 1;
