/*
 * Turns the Mapsforge render-theme XML of a vector map into a tree of rules and resolves drawing
 * styles for the map's tag sets. Until SetRenderTheme has parsed a theme, the rule tree is empty
 * and every style comes back Unknown. MapsforgeGetStyle matches a tag list against the tree depth
 * first and caches the resulting Style per element and tag string. The GetStyleRender overloads
 * find the tag string of a POI, line or tile in the style table passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace LanraVia.Qmv
{
    /// <summary>
    /// A parsed Mapsforge render theme applied to the styles (tag sets) of a vector map. Rules
    /// (e, k, v, zoom-min, zoom-max, nested) give area, line, caption, pathText and symbol
    /// instructions; raster tiles always get one tile style.
    /// </summary>
    public class RenderThemeEx
    {
        /// <summary>
        /// One rule of the theme: the element it applies to, the alternative keys and values from
        /// its "|"-separated k and v attributes, and its instructions and nested rules; the nested
        /// rules are tried only when this rule matches.
        /// </summary>
        class Rule
        {
            public string E;
            public string[] Ks;
            public string[] Vs;
            public List<SingleStyle> Instructions = new List<SingleStyle>();
            public List<Rule> Children = new List<Rule>();
        }

        /// <summary>
        /// Area and line instructions get 1000 plus their parse index, while captions, path texts
        /// and symbols get 60000 plus it, so the order within each band follows the XML order.
        /// </summary>
        const int DRAWORDER_LINES = 1000;
        const int DRAWORDER_LABELS = 60000;

        private readonly Dictionary<int, StyleTags> _styleTags = new Dictionary<int, StyleTags>();
        /// <summary>
        /// Styles per element and tag string, filled by MapsforgeGetStyle and cleared whenever a
        /// theme is set.
        /// </summary>
        private readonly Dictionary<string, Style> _cache = new Dictionary<string, Style>();
        private List<Rule> _rules = new List<Rule>();
        private Func<string, byte[]> _loadImage;
        private int _instructionCount;

        public string Name { get; private set; }

        /// <summary>
        /// Background colour of the theme (map-background), null when it sets none.
        /// </summary>
        public int? BackColor { get; private set; }

        /// <summary>
        /// Whether a map drawn as an overlay still draws its filled areas.
        /// </summary>
        public bool OverlayRenderAreas { get; set; }

        public RenderThemeEx(IEnumerable<StyleTags> styles)
        {
            foreach (var s in styles ?? Enumerable.Empty<StyleTags>())
                _styleTags[s.Id] = s;
        }

        /// <summary>
        /// Uses the theme's XML, its images from the theme's icon archive. A null theme leaves
        /// every style unknown.
        /// </summary>
        public void SetRenderTheme(RenderTheme theme)
        {
            var icons = theme?.Icons;
            // The icon archive is captured once, and each image request opens it again through
            // LoadFromArchive.
            SetRenderTheme(theme, src => LoadFromArchive(icons, src));
        }

        /// <summary>
        /// Uses the theme's XML; loadimage gives the bytes of an image named in the XML.
        /// </summary>
        public void SetRenderTheme(RenderTheme theme, Func<string, byte[]> loadimage)
        {
            // All state from a previous theme is dropped first, so a null theme or one without XML
            // leaves an empty rule tree and makes every style Unknown.
            _cache.Clear();
            _rules = new List<Rule>();
            _instructionCount = 0;
            _loadImage = loadimage;
            Name = theme?.Name;
            BackColor = null;
            if (string.IsNullOrEmpty(theme?.Xml))
                return;

            var root = XElement.Parse(theme.Xml);
            var bg = (string)root.Attribute("map-background");
            if (!string.IsNullOrEmpty(bg))
                BackColor = ParseColor(bg);
            // Only top-level rule elements are read; they start with element "any" and the full
            // zoom range 0 to 32.
            foreach (var r in root.Elements().Where(x => x.Name.LocalName == "rule"))
                _rules.Add(ParseRule(r, "any", 0, 32));
        }

        private Rule ParseRule(XElement x, string parente, float zoommin, float zoommax)
        {
            var rule = new Rule
            {
                E = (string)x.Attribute("e") ?? parente,
                Ks = ((string)x.Attribute("k") ?? "*").Split('|'),
                Vs = ((string)x.Attribute("v") ?? "*").Split('|'),
            };
            // Zoom limits narrow down the tree: a child with zoom-min 10 under a parent with
            // zoom-min 12 keeps 12, and zoom-max likewise takes the smaller value.
            zoommin = Math.Max(zoommin, ParseFloat((string)x.Attribute("zoom-min"), 0));
            zoommax = Math.Min(zoommax, ParseFloat((string)x.Attribute("zoom-max"), 32));

            foreach (var child in x.Elements())
            {
                if (child.Name.LocalName == "rule")
                {
                    rule.Children.Add(ParseRule(child, rule.E, zoommin, zoommax));
                    continue;
                }
                // Instructions carry the first of the rule's alternative keys, and each gets the
                // rule's narrowed zoom range.
                var styles = ParseInstruction(child, rule.Ks[0]);
                foreach (var st in styles)
                {
                    st.MinZoom = zoommin;
                    st.MaxZoom = zoommax;
                    rule.Instructions.Add(st);
                }
            }
            return rule;
        }

        private List<SingleStyle> ParseInstruction(XElement x, string rulekey)
        {
            var list = new List<SingleStyle>();
            int n = _instructionCount++;
            string attr(string name) => (string)x.Attribute(name);
            int stroke = ParseColor(attr("stroke") ?? "#000000");
            float strokewidth = ParseFloat(attr("stroke-width"), 1);

            switch (x.Name.LocalName)
            {
                case "area":
                    // An area may give two styles with the same draw order: a fill (colour, image
                    // or both; transparent when only an image is given) and, when a stroke
                    // attribute is present, an outline.
                    if (attr("fill") != null || attr("src") != null)
                    {
                        var src = attr("src");
                        list.Add(new SingleStyle
                        {
                            Flagstyle = SingleStyle.FLAG_FILLEDAREA,
                            Draworder = DRAWORDER_LINES + n,
                            Color = ParseColor(attr("fill") ?? "#00000000"),
                            ImageSrc = src,
                            Image = src != null ? MapsforgeLoadImage(src) : null,
                            K = rulekey,
                        });
                    }
                    if (attr("stroke") != null)
                        list.Add(NewLine(SingleStyle.FLAG_OUTLINEDAREA, n, stroke, strokewidth, x, rulekey));
                    break;
                case "line":
                    list.Add(NewLine(SingleStyle.FLAG_LINE, n, stroke, strokewidth, x, rulekey));
                    break;
                case "caption":
                case "pathText":
                    // Captions and path texts show the value of their own k attribute, "name" by
                    // default, not the rule key; a second colour is set only when a stroke is
                    // given, and only path texts allow repeated copies along a way.
                    list.Add(new SingleStyle
                    {
                        Flagstyle = x.Name.LocalName == "caption" ? SingleStyle.FLAG_LABEL : SingleStyle.FLAG_LINETEXT,
                        Draworder = DRAWORDER_LABELS + n,
                        K = attr("k") ?? "name",
                        Size = (int)Math.Round(ParseFloat(attr("font-size"), 10)),
                        Color = ParseColor(attr("fill") ?? "#000000"),
                        Color2 = attr("stroke") != null ? stroke : null,
                        Bold = (attr("font-style") ?? "").Contains("bold"),
                        Dx = ParseFloat(attr("dx"), 0),
                        Dy = ParseFloat(attr("dy"), 0),
                        TextAlign = attr("position") == "left" ? 1 : attr("position") == "right" ? 2 : 0,
                        AllowMultipleLabelCopies = x.Name.LocalName == "pathText",
                    });
                    break;
                case "symbol":
                    // Symbol size defaults to 20, and the image is loaded while the theme is
                    // parsed, so a file the loader cannot find leaves Image null.
                    var symbolsrc = attr("src");
                    list.Add(new SingleStyle
                    {
                        Flagstyle = SingleStyle.FLAG_POI,
                        Draworder = DRAWORDER_LABELS + n,
                        ImageSrc = symbolsrc,
                        Image = symbolsrc != null ? MapsforgeLoadImage(symbolsrc) : null,
                        Size = (int)Math.Round(ParseFloat(attr("symbol-width"), 20)),
                        ImageOnPoint = true,
                        K = rulekey,
                    });
                    break;
            }
            return list;
        }

        private SingleStyle NewLine(int flag, int n, int color, float width, XElement x, string rulekey)
        {
            // A width of 1.5 becomes Size 15 with Factor 0.1; dash lists such as "15,5" become
            // arrays with an unparseable entry read as 1; cap round gives 1, square 2, anything
            // else 0.
            var dash = (string)x.Attribute("stroke-dasharray");
            var cap = (string)x.Attribute("stroke-linecap");
            // Widths keep one decimal: Size is in tenths.
            return new SingleStyle
            {
                Flagstyle = flag,
                Draworder = DRAWORDER_LINES + n,
                Color = color,
                Size = (int)Math.Round(width * 10),
                Factor = 0.1f,
                Dashes = string.IsNullOrEmpty(dash) ? null : dash.Split(',').Select(d => ParseFloat(d, 1)).ToArray(),
                Linecap = cap == "round" ? 1 : cap == "square" ? 2 : 0,
                K = rulekey,
            };
        }

        /// <summary>
        /// "#rrggbb" or "#aarrggbb" as ARGB.
        /// </summary>
        private static int ParseColor(string s)
        {
            // Six digits or fewer get full alpha: "#336699" becomes 0xFF336699, while "#00000000"
            // keeps alpha 0 and stays transparent; non-hex text makes uint.Parse throw.
            s = s.TrimStart('#');
            uint v = uint.Parse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if (s.Length <= 6)
                v |= 0xFF000000;
            return unchecked((int)v);
        }

        private static float ParseFloat(string s, float def)
        {
            // Null, empty or unreadable text falls back to def; the invariant culture expects a
            // dot as decimal separator.
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : def;
        }

        private static byte[] LoadFromArchive(byte[] zip, string src)
        {
            if (zip == null)
                return null;
            using (var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
            {
                // An exact path match wins; otherwise the first entry with the same file name in
                // any folder is taken.
                var entry = archive.Entries.FirstOrDefault(e => e.FullName == src) ?? archive.Entries.FirstOrDefault(e => e.Name == Path.GetFileName(src));
                if (entry == null)
                    return null;
                using (var s = entry.Open())
                using (var mem = new MemoryStream())
                {
                    s.CopyTo(mem);
                    return mem.ToArray();
                }
            }
        }

        /// <summary>
        /// Bytes of an image named in the theme ("file:", "assets:" and a leading "/" dropped),
        /// null when not found.
        /// </summary>
        public byte[] MapsforgeLoadImage(string src)
        {
            if (string.IsNullOrEmpty(src) || _loadImage == null)
                return null;
            // Each prefix is stripped at most once, in this order, and then leading slashes go, so
            // "file:/icons/a.png" is looked up as "icons/a.png".
            foreach (var prefix in new[] { "file:", "assets:", "jar:" })
            {
                if (src.StartsWith(prefix))
                    src = src.Substring(prefix.Length);
            }
            return _loadImage(src.TrimStart('/'));
        }

        /// <summary>
        /// The style of a tag list ("k=v", separated by "," or new lines) for an element "node" or
        /// "way".
        /// </summary>
        public Style MapsforgeGetStyle(string tags, string element)
        {
            // The key joins the element and the raw tag string, so the same tags in another order
            // or with other separators are resolved and cached separately.
            var key = element + "|" + tags;
            if (_cache.TryGetValue(key, out var style))
                return style;

            var dict = new Dictionary<string, string>();
            // Commas become line breaks so both separators work; for a repeated key the last value
            // wins.
            foreach (var t in QmvHelper.SplitTags((tags ?? "").Replace(',', '\n')))
                dict[t.Key] = t.Value;

            style = new Style { Tags = tags ?? "" };
            foreach (var rule in _rules)
                Match(rule, dict, element, style.Styles);
            // Unknown means no rule produced any instruction; a population tag that parses as an
            // int is also kept on the style.
            style.Unknown = style.Styles.Count == 0;
            if (dict.TryGetValue("population", out var pop) && int.TryParse(pop, out int population))
                style.Population = population;
            _cache[key] = style;
            return style;
        }

        private static void Match(Rule rule, Dictionary<string, string> tags, string element, List<SingleStyle> result)
        {
            // Rules bound to another element are skipped together with all their children, while
            // "any" fits both node and way.
            if (rule.E != "any" && rule.E != element)
                return;
            bool matched = false;
            // Keys are alternatives, and the first that matches ends the loop. "*" matches when
            // the values allow "*" or list any tag value; a present key needs "*" or its value
            // listed; an absent key matches only if "~" is listed. So k="highway"
            // v="primary|secondary" matches "highway=primary" but not "highway=track".
            foreach (var k in rule.Ks)
            {
                if (k == "*")
                {
                    matched = rule.Vs.Contains("*") || tags.Values.Any(v => rule.Vs.Contains(v));
                }
                else if (tags.TryGetValue(k, out var value))
                {
                    matched = rule.Vs.Contains("*") || rule.Vs.Contains(value);
                }
                else
                {
                    matched = rule.Vs.Contains("~");
                }
                if (matched)
                    break;
            }
            if (!matched)
                return;
            // A parent's instructions come before those of its matching children, and the results
            // of all top-level rules add up in theme order.
            result.AddRange(rule.Instructions);
            foreach (var child in rule.Children)
                Match(child, tags, element, result);
        }

        private Style GetStyle(int styleid, string element)
        {
            if (_styleTags.TryGetValue(styleid, out var st))
                return MapsforgeGetStyle(st.Tags, element);
            // An id missing from the style table gives a fresh Unknown style, which is not cached.
            return new Style { Unknown = true };
        }

        public Style GetStyleRender(Poi poi)
        {
            return GetStyle(poi.StyleId, "node");
        }

        public Style GetStyleRender(Line line)
        {
            return GetStyle(line.StyleId, "way");
        }

        /// <summary>
        /// A raster tile has one tile style (drawn first, at every zoom) and its style's tags.
        /// </summary>
        public Style GetStyleRender(Tile tile)
        {
            // Theme rules are not consulted for tiles: each tile gets the same single tile style,
            // and an unknown style id only leaves the tags empty.
            _styleTags.TryGetValue(tile.StyleId, out var st);
            var style = new Style { Tags = st?.Tags ?? "" };
            style.Styles.Add(new SingleStyle { Flagstyle = SingleStyle.FLAG_TILE, Draworder = 0, MinZoom = 0, MaxZoom = 32, Key = "tile" });
            return style;
        }

        /// <summary>
        /// Image of the first symbol a node with these tags (e.g. "amenity=fuel") gets.
        /// </summary>
        public byte[] GetStyleIconPoi(string tags)
        {
            // Searches the node style's instructions in match order and returns the image of the
            // first one for which IsPoi holds and an image is set, or null.
            return MapsforgeGetStyle(tags, "node").Styles.FirstOrDefault(s => s.IsPoi && s.Image != null)?.Image;
        }

        /// <summary>
        /// Ids of the POI styles of a group: null (no filter) for All, none for None, else the
        /// styles whose tags name the group (case-insensitive).
        /// </summary>
        public HashSet<int> GetStylePoiFilter(Style.PoiGroup group)
        {
            if (group == Style.PoiGroup.All)
                return null;
            var result = new HashSet<int>();
            if (group == Style.PoiGroup.None)
                return result;
            var name = group.ToString();
            foreach (var st in _styleTags.Values)
            {
                // This is a case-insensitive substring test on the whole tag text, so group Bank
                // selects a style with "amenity=bank", and any other tag text containing the name
                // is selected as well.
                if ((st.Tags ?? "").IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                    result.Add(st.Id);
            }
            return result;
        }
    }
}
