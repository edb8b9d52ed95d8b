/*
 * Holds plain data models for deck planning: a fixed catalogue of colour schemes, a per-slide spec
 * and a whole-deck plan that owns the slide specs. Nothing here validates values, so every field
 * reaches later code exactly as it was set. Each list property starts as an empty list, so a
 * freshly built object can be enumerated without null checks unless a caller sets the property to
 * null. The scheme catalogue is one static list shared by every user of the type.
 */
using System;
using System.Collections.Generic;

namespace XLRaterCore.AI
{
    /// <summary>
    /// Colour fields hold six-digit RGB hex strings with no leading '#'.
    /// </summary>
    public class DeckColourScheme
    {
        public string Name { get; set; }
        public string HeaderHex { get; set; }   // e.g. "1D6F42"
        public string HeaderDark { get; set; }  // darker shade of header
        public string AccentHex { get; set; }   // accent 1
        public string Accent2Hex { get; set; }  // accent 2
        public string CardBgHex { get; set; }   // light tinted bg for cards
        public string BgHex { get; set; }       // slide background
        public string TextHex { get; set; }     // body text
        public string MutedHex { get; set; }    // secondary text
        /// <summary>
        /// This flag is not derived from BgHex, so it must be kept in step by hand. Among the
        /// shipped schemes only Charcoal Dark sets it, pairing BgHex 1A1A1A with TextHex FFFFFF.
        /// </summary>
        public bool DarkBg { get; set; }        // true = dark slide background

        /// <summary>
        /// There are eight built-in schemes. Because the field is static readonly, it can never
        /// point at another list. Its entries can still be added, removed or edited, though, and
        /// every reader of All would see those changes.
        /// </summary>
        public static readonly List<DeckColourScheme> All = new List<DeckColourScheme>
        {
            new DeckColourScheme
            {
                // All seven light schemes share BgHex FFFFFF, TextHex 1A1A1A and MutedHex 666666.
                // They differ only in the header, accent and card colours.
                Name="XL++ Green", HeaderHex="1D6F42", HeaderDark="145A32",
                AccentHex="4CAF83", Accent2Hex="81C995",
                CardBgHex="E8F5EE", BgHex="FFFFFF", TextHex="1A1A1A", MutedHex="666666",
                DarkBg=false
            },
            new DeckColourScheme
            {
                Name="Midnight Navy", HeaderHex="1B2A4A", HeaderDark="111C33",
                AccentHex="4A9EE8", Accent2Hex="85BBF0",
                CardBgHex="E6F1FB", BgHex="FFFFFF", TextHex="1A1A1A", MutedHex="666666",
                DarkBg=false
            },
            new DeckColourScheme
            {
                Name="Charcoal Dark", HeaderHex="0D0D0D", HeaderDark="000000",
                AccentHex="FF6B35", Accent2Hex="FF9A6C",
                CardBgHex="2A2A2A", BgHex="1A1A1A", TextHex="FFFFFF", MutedHex="AAAAAA",
                DarkBg=true
            },
            new DeckColourScheme
            {
                Name="Royal Purple", HeaderHex="4A2D8A", HeaderDark="321E62",
                AccentHex="7B5EC7", Accent2Hex="A88FE0",
                CardBgHex="EDE8FB", BgHex="FFFFFF", TextHex="1A1A1A", MutedHex="666666",
                DarkBg=false
            },
            new DeckColourScheme
            {
                Name="Crimson Executive", HeaderHex="8B1A1A", HeaderDark="5C1111",
                AccentHex="C44040", Accent2Hex="E07070",
                CardBgHex="FCEAEA", BgHex="FFFFFF", TextHex="1A1A1A", MutedHex="666666",
                DarkBg=false
            },
            new DeckColourScheme
            {
                Name="Ocean Teal", HeaderHex="0A6E6E", HeaderDark="064848",
                AccentHex="1DA8A8", Accent2Hex="5DCACA",
                CardBgHex="E0F5F5", BgHex="FFFFFF", TextHex="1A1A1A", MutedHex="666666",
                DarkBg=false
            },
            new DeckColourScheme
            {
                Name="Slate & Gold", HeaderHex="2E3A4E", HeaderDark="1C2535",
                AccentHex="D4A843", Accent2Hex="E8C46A",
                CardBgHex="FAF5E4", BgHex="FFFFFF", TextHex="1A1A1A", MutedHex="666666",
                DarkBg=false
            },
            new DeckColourScheme
            {
                Name="Monochrome", HeaderHex="1A1A1A", HeaderDark="000000",
                AccentHex="555555", Accent2Hex="888888",
                CardBgHex="F0F0F0", BgHex="FFFFFF", TextHex="1A1A1A", MutedHex="666666",
                DarkBg=false
            },
        };
    }

    /// <summary>An AI‑planned slide.</summary>
    public class AiSlideSpec
    {
        public SlideType Type { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public List<AiInsight> Insights { get; set; } = new List<AiInsight>();
        public List<AiKpi> Kpis { get; set; } = new List<AiKpi>();
        /// <summary>
        /// This is free text and is not checked against any known chart kind here.
        /// </summary>
        public string ChartType { get; set; }
        /// <summary>
        /// Column names are plain strings. Nothing here confirms that they exist in any data.
        /// </summary>
        public string XColumn { get; set; }
        public string YColumn { get; set; }
        /// <summary>
        /// Each row is its own string array. Nothing ties a row's length to the number of
        /// TableHeaders.
        /// </summary>
        public List<string[]> TableRows { get; set; } = new List<string[]>();
        public List<string> TableHeaders { get; set; } = new List<string>();
        public string LeftLabel { get; set; }
        public string RightLabel { get; set; }
        /// <summary>
        /// LeftKpis goes with LeftLabel and RightKpis goes with RightLabel. Either list may be
        /// empty.
        /// </summary>
        public List<AiKpi> LeftKpis { get; set; } = new List<AiKpi>();
        public List<AiKpi> RightKpis { get; set; } = new List<AiKpi>();
        /// <summary>
        /// Colour strings here are not validated or limited to the scheme colours.
        /// </summary>
        public List<string> BarColours { get; set; } = new List<string>();

        /// <summary>
        /// Identifies which query's data this slide visual should be built from.
        /// Null = use default.
        /// </summary>
        public int? SourceQueryIndex { get; set; } = null;
    }

    /// <summary>
    /// The AI's plan for an entire deck — title + ordered slides.
    /// </summary>
public class AiDeckPlan
    {
        /// <summary>
        /// A plan that never sets these properties still has a non-null title, subtitle and
        /// narrative.
        /// </summary>
        public string DeckTitle { get; set; } = "Presentation";
        public string DeckSubtitle { get; set; } = "";
        public string Narrative { get; set; } = "";   // AI's notes about the data
        /// <summary>
        /// The list order is the slide order.
        /// </summary>
        public List<AiSlideSpec> Slides { get; set; } = new List<AiSlideSpec>();
    }
}
