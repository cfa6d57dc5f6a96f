// Replacement for the RimTalk chat mod: per-pawn persona text and its editor window, the prompt
// API that other mods register variables and context hooks with, and the builder that uses them
// when it makes a pawn's prompt context. Only what SmartQuestGenerator calls.
using System;
using System.Collections.Generic;
using System.Linq;
using RimTalk.API;
using UnityEngine;
using Verse;

namespace RimTalk.Data
{
    /// <summary>Reply data that RimTalk reads from a model's JSON answer.</summary>
    public interface IJsonData
    {
        string GetText();
    }

    public static class PersonaService
    {
        private static readonly Dictionary<Pawn, string> personas = new Dictionary<Pawn, string>();

        public static string GetPersonality(Pawn pawn) =>
            pawn != null && personas.TryGetValue(pawn, out var persona) ? persona : null;

        public static void SetPersonality(Pawn pawn, string persona) => personas[pawn] = persona;
    }
}

namespace RimTalk.API
{
    public static class ContextCategories
    {
        public static class Pawn
        {
            public const string Backstory = "pawn.backstory";
        }
    }

    public static class ContextHookRegistry
    {
        public enum HookOperation { Append, Prepend, Override }

        public class Hook
        {
            public string ModId;
            public string Category;
            public HookOperation Operation;
            public Func<Verse.Pawn, string, string> Handler;
            public int Priority;
        }

        internal static readonly List<Hook> hooks = new List<Hook>();
        public static IReadOnlyList<Hook> Hooks => hooks;

        /// <summary>Runs the category's hooks in priority order, each on the text the previous one gave.</summary>
        public static string Apply(string category, Verse.Pawn pawn, string text)
        {
            foreach (var hook in hooks.Where(h => h.Category == category).OrderBy(h => h.Priority))
            {
                // Each operation's handler is handed the text and returns it whole: appended to, prepended to or replaced.
                text = hook.Handler(pawn, text) ?? text;
            }
            return text;
        }
    }

    public static class RimTalkPromptAPI
    {
        public class PawnVariable
        {
            public string ModId;
            public string Name;
            public Func<Verse.Pawn, string> Provider;
            public string Description;
            public int Priority;
        }

        private static readonly List<PawnVariable> variables = new List<PawnVariable>();
        public static IReadOnlyList<PawnVariable> Variables => variables;

        public static void RegisterPawnVariable(string modId, string variableName, Func<Verse.Pawn, string> provider, string description = "", int priority = 100)
        {
            variables.RemoveAll(v => v.Name == variableName);
            variables.Add(new PawnVariable { ModId = modId, Name = variableName, Provider = provider, Description = description, Priority = priority });
        }

        public static void RegisterPawnHook(string modId, string category, ContextHookRegistry.HookOperation operation, Func<Verse.Pawn, string, string> handler, int priority = 100)
        {
            ContextHookRegistry.hooks.Add(new ContextHookRegistry.Hook { ModId = modId, Category = category, Operation = operation, Handler = handler, Priority = priority });
        }

        /// <summary>The value of a registered variable for the pawn, or null when none has that name.</summary>
        public static string ResolveVariable(string variableName, Verse.Pawn pawn) =>
            variables.FirstOrDefault(v => v.Name == variableName)?.Provider(pawn);
    }
}

namespace RimTalk.Service
{
    public static class PromptContextBuilder
    {
        /// <summary>
        /// A pawn's prompt context: the backstory section after its hooks, then each registered
        /// variable with a value, in priority order, as "{name}: value".
        /// </summary>
        public static string BuildPawnContext(Pawn pawn, string backstory)
        {
            var lines = new List<string> { "[背景]", ContextHookRegistry.Apply(ContextCategories.Pawn.Backstory, pawn, backstory ?? "") };
            foreach (var variable in RimTalkPromptAPI.Variables.OrderBy(v => v.Priority))
            {
                var value = variable.Provider(pawn);
                if (!string.IsNullOrEmpty(value)) lines.Add("{" + variable.Name + "}: " + value);
            }
            return string.Join("\n", lines);
        }
    }
}

namespace RimTalk.UI
{
    using RimTalk.Data;

    /// <summary>Edits one pawn's persona text.</summary>
    public class PersonaEditorWindow : Window
    {
        private Pawn _pawn;
        private string _text;

        public PersonaEditorWindow(Pawn pawn)
        {
            _pawn = pawn;
            _text = PersonaService.GetPersonality(pawn) ?? "";
            doCloseX = true;
        }

        public override Vector2 InitialSize => new Vector2(600f, 480f);

        public override void DoWindowContents(Rect inRect)
        {
            Widgets.Label(new Rect(0f, 0f, inRect.width, 30f), _pawn.LabelShort + " 的人格");
            _text = Widgets.TextArea(new Rect(0f, 35f, inRect.width, 260f), _text);
            if (Widgets.ButtonText(new Rect(0f, inRect.height - 30f, 100f, 30f), "保存"))
            {
                PersonaService.SetPersonality(_pawn, _text);
            }
        }
    }
}
