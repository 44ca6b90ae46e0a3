/*
 * Plain data for an optional playful layer: counters and unlocked ids in FunStats, achievement
 * definitions that read a value from those stats, and pet reactions, with no logic beyond
 * construction.
 */
using System;
using System.Collections.Generic;

namespace Valroria
{
    // Opt-in playful layer: local capture stats, achievements and pixel-pet reactions.
    #region Stats & achievements

    class FunStats
    {
        public int Total, Night, Early, Texts, Recordings, Edits, Memes, FacesCovered,
                   Stickers, Shares, Scrolls, LongestScroll, Xp;
        public int BestStreak;
        public Dictionary<string, int> Days = new Dictionary<string, int>();
        public List<string> Unlocked = new List<string>();
        public string PetName = "Snappy", LastCapture = "";
    }

    class Achievement
    {
        public readonly string Id, Emoji, Name, Desc;
        public readonly int Goal;
        /// <summary>
        /// Reads this achievement's progress figure from a FunStats; like the other fields it is
        /// fixed once constructed.
        /// </summary>
        public readonly Func<FunStats, int> Value;
        public Achievement(string id, string emoji, string name, string desc, int goal, Func<FunStats, int> value)
        { Id = id; Emoji = emoji; Name = name; Desc = desc; Goal = goal; Value = value; }
    }
    #endregion

    #region Pixel pet

    class PetReaction
    {
        public string Emoji, Line;
        public int Xp;
    }
    #endregion
}
