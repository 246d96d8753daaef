/*
 * Keeps the plugin's texts in English and Russian under token names and registers them in the
 * game's Localization, so a dollar sign followed by a name resolves to them; T formats a text
 * directly for code that shows it itself. Ensure registers every text in the language selected at
 * that moment and then calls Refresh, which titles each stone word in Stones after its power's
 * localized name. Stones must be filled before Refresh runs for those titles to exist. The
 * language is read again on every call, so calling Ensure again registers everything in the
 * language selected by then.
 */
using System.Collections.Generic;

namespace EnvoysOfOdin;

/// The plugin's texts, in English and Russian, as the game's selected language asks. They are
/// added to the game's Localization, so that `$eoo_...` tokens show as text too.
internal static class Words
{
    /// The guardian stones' words and the names of their powers, filled by Pieces.BuildStone.
    internal static readonly List<(string word, string power)> Stones = new List<(string word, string power)>();

    /// <summary>
    /// Keys are stored without the leading dollar sign, the form AddWord takes, and {0} marks where
    /// T's first argument goes.
    /// </summary>
    private static readonly Dictionary<string, (string en, string ru)> texts = new Dictionary<string, (string en, string ru)>
    {
        ["eoo_shrine"] = ("Shrine of Odin", "Святилище Одина"),
        ["eoo_shrine_desc"] = ("Your team's place: others ask here to join it, and its guardian stones are built beside it.",
            "Место вашей команды: здесь просятся в неё, а рядом ставятся её камни силы."),
        ["eoo_stone"] = ("Guardian stone: {0}", "Камень силы: {0}"),
        ["eoo_stone_desc"] = ("Your team's guardian stone: offer the boss's trophy and take the power your team has earned.",
            "Камень силы вашей команды: поднесите трофей босса и возьмите силу, заслуженную командой."),
        ["eoo_noteam"] = ("Not yet sworn to a team", "Ещё не принадлежит команде"),
        ["eoo_yourteam"] = ("Your team", "Ваша команда"),
        ["eoo_team"] = ("Team", "Команда"),
        ["eoo_members"] = ("Members", "Участники"),
        ["eoo_bosses"] = ("Bosses defeated", "Побеждённые боссы"),
        ["eoo_none"] = ("none", "нет"),
        ["eoo_show_asks"] = ("Requests to join", "Просьбы о вступлении"),
        ["eoo_leave"] = ("Leave the team", "Покинуть команду"),
        ["eoo_ask"] = ("Ask to join", "Попроситься в команду"),
        ["eoo_notice"] = ("{0} asks to join your team", "{0} просится в вашу команду"),
        ["eoo_ask_header"] = ("A request to join", "Просьба о вступлении"),
        ["eoo_ask_text"] = ("{0} asks to join your team. Take them in?", "{0} просится в вашу команду. Принять?"),
        ["eoo_ask_accept"] = ("Accept", "Принять"),
        ["eoo_ask_decline"] = ("Decline", "Отказать"),
        ["eoo_leave_header"] = ("Leaving the team", "Выход из команды"),
        ["eoo_leave_text"] = ("Leave team {0}? You keep its start; its victories stay with the team.",
            "Покинуть команду {0}? Старт останется у вас, победы — у команды."),
        ["eoo_msg_noserver"] = ("The server has no Envoys of Odin: there are no teams here", "На сервере нет Envoys of Odin: команд здесь нет"),
        ["eoo_msg_party"] = ("You came with your party: you are one team", "Вы пришли отрядом: теперь вы одна команда"),
        ["eoo_msg_credit"] = ("{0} is down: the victory counts for your team", "{0} повержен: победа засчитана вашей команде"),
        ["eoo_msg_noteam"] = ("There is no such team any more", "Такой команды больше нет"),
        ["eoo_msg_already"] = ("You are already in this team", "Вы уже в этой команде"),
        ["eoo_msg_already_asked"] = ("You have already asked this team", "Вы уже просились в эту команду"),
        ["eoo_msg_asked"] = ("You asked to join team {0}: its owner will answer", "Вы попросились в команду {0}: ответит её владелец"),
        ["eoo_msg_asked_offline"] = ("You asked to join team {0}: its owner is away and will answer later",
            "Вы попросились в команду {0}: владельца нет в игре, он ответит позже"),
        ["eoo_msg_accepted"] = ("{0} took you into the team", "{0} принял вас в команду"),
        ["eoo_msg_declined"] = ("{0} declined your request", "{0} отклонил вашу просьбу"),
        ["eoo_msg_joined"] = ("{0} joined your team", "{0} вступил в вашу команду"),
        ["eoo_msg_left"] = ("You left the team: you are a team of one, with the same start", "Вы покинули команду: теперь вы команда из одного, старт прежний"),
        ["eoo_msg_member_left"] = ("{0} left the team", "{0} покинул команду"),
        ["eoo_msg_notmember"] = ("This stone belongs to team {0}: only its members may use it", "Это камень команды {0}: им пользуются только её участники"),
        ["eoo_msg_notearned"] = ("Your team has not defeated {0} yet", "Ваша команда ещё не победила: {0}"),
        ["eoo_msg_power_notearned"] = ("Your team has not earned this power yet", "Ваша команда ещё не заслужила эту силу"),
        ["eoo_msg_unknown"] = ("Your team is not known yet: try again in a moment", "Ваша команда ещё неизвестна: попробуйте чуть позже"),
        ["eoo_msg_needshrine"] = ("A guardian stone stands only beside your team's Shrine of Odin",
            "Камень силы ставится только рядом со святилищем Одина вашей команды"),
    };

    /// <summary>
    /// Only the exact name Russian selects the Russian texts; every other selected language gets
    /// English.
    /// </summary>
    private static bool Russian => Localization.instance.GetSelectedLanguage() == "Russian";

    /// Every word into the game's Localization.
    internal static void Ensure()
    {
        foreach (KeyValuePair<string, (string en, string ru)> word in texts)
            Localization.instance.AddWord(word.Key, Russian ? word.Value.ru : word.Value.en);
        Refresh();
    }

    /// The stones' names, each after its boss's power.
    internal static void Refresh()
    {
        // A power whose localized name is Eikthyr makes the stone's word read "Guardian stone:
        // Eikthyr", or "Камень силы: Эйктюр" in Russian. The power's name must already resolve in
        // Localization, or the title carries whatever Localize returns for an unknown name.
        foreach ((string word, string power) in Stones)
            Localization.instance.AddWord(word, T("eoo_stone", Localization.instance.Localize(power)));
    }

    /// A word's text with its arguments put in; an unknown word is given back as it is.
    internal static string T(string key, params object[] args)
    {
        // A key that is not in the table becomes the format string itself, so T("abc") gives abc.
        string text = texts.TryGetValue(key, out var t) ? (Russian ? t.ru : t.en) : key;
        // string.Format throws FormatException when the text names more placeholders than args
        // holds, as eoo_notice with no argument would; extra arguments are ignored.
        return string.Format(text, args);
    }
}
