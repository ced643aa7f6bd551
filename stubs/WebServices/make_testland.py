# Stands in for the online services: makes the vector map of the test package Testland
# (data/packages/testland/testland.qmv) in the form LanraVia.Qmv.VectorMap reads: its MapInfo (map
# item with area, zooms and render theme), styles, a render theme with its icons, roads, a park and POIs;
# and its routing file (testland.qmr) for the routing file stand-in (stubs/QmrRouting): the roads as GPX
# tracks, with a point every 100 m at most and a shared point where two roads cross.
# Run: python3 stubs/WebServices/make_testland.py
import io, math, os, sqlite3, struct, zipfile, zlib
from xml.sax.saxutils import escape

FILE = os.path.join(os.path.dirname(os.path.abspath(__file__)), "data", "packages", "testland", "testland.qmv")
ROUTING = os.path.join(os.path.dirname(FILE), "testland.qmr")
NORTH, SOUTH, EAST, WEST = 50.125, 50.095, 8.705, 8.640
THEME = "testland.xml"

SETTINGS = "<VecmapSettings><RenderTheme>%s</RenderTheme></VecmapSettings>" % THEME
MAPINFO = ("<?xml version=\"1.0\" encoding=\"utf-8\"?><MapItem><Name>Testland</Name><Info>Vector map of Testland</Info>"
           "<MinZoomLevel>8</MinZoomLevel><MaxZoomLevel>18</MaxZoomLevel>"
           "<AreaNorth>%s</AreaNorth><AreaSouth>%s</AreaSouth><AreaEast>%s</AreaEast><AreaWest>%s</AreaWest>"
           "<VecmapsettingsXml>%s</VecmapsettingsXml></MapItem>") % (NORTH, SOUTH, EAST, WEST, escape(SETTINGS))

RENDERTHEME = """<rendertheme xmlns="http://mapsforge.org/renderTheme" version="4" map-background="#f8f4f0">
  <rule e="way" k="leisure" v="park" zoom-min="10">
    <area fill="#a0d890" stroke="#508040" stroke-width="1"/>
  </rule>
  <rule e="way" k="highway" v="residential" zoom-min="13">
    <line stroke="#9090a0" stroke-width="3"/>
  </rule>
  <rule e="way" k="highway" v="primary" zoom-min="8">
    <line stroke="#e06010" stroke-width="5"/>
    <rule e="way" k="*" v="*" zoom-min="15">
      <pathText k="name" font-size="12" fill="#000000" stroke="#ffffff"/>
    </rule>
  </rule>
  <rule e="node" k="amenity" v="fuel" zoom-min="12">
    <symbol src="fuel.png" symbol-width="20"/>
    <rule e="node" k="*" v="*" zoom-min="15">
      <caption k="name" dy="14" font-size="12" fill="#000000" stroke="#ffffff"/>
    </rule>
  </rule>
  <rule e="node" k="tourism" v="hotel" zoom-min="12">
    <symbol src="hotel.png" symbol-width="20"/>
    <rule e="node" k="*" v="*" zoom-min="15">
      <caption k="name" dy="14" font-size="12" fill="#000000" stroke="#ffffff"/>
    </rule>
  </rule>
</rendertheme>"""

STYLES = {1: "amenity=fuel", 2: "tourism=hotel", 3: "highway=primary", 4: "highway=residential", 5: "leisure=park"}

# (style, zoom, lat, lon, label, info)
POIS = [
    (1, 12, 50.1078, 8.6650, "name=Aral Mainzer Landstraße", "amenity=fuel\nbrand=Aral"),
    (2, 12, 50.1112, 8.6737, "name=Steigenberger Frankfurter Hof", "tourism=hotel\nstars=5"),
]

# (style, zoom, label, [rings of (lat, lon)]); a way with one ring of its closed outline is an area
LINES = [
    (3, 8, "name=Mainzer Landstraße\nref=B40", [[(50.1080, 8.6420), (50.1085, 8.6600), (50.1095, 8.6750), (50.1100, 8.7000)]]),
    (3, 8, "name=Eschersheimer Landstraße", [[(50.1240, 8.6790), (50.1150, 8.6800), (50.0970, 8.6810)]]),
    (4, 13, "name=Taunusstraße", [[(50.1070, 8.6600), (50.1072, 8.6700)]]),
    (4, 13, "name=Kaiserstraße", [[(50.1060, 8.6600), (50.1062, 8.6700)]]),
    (5, 10, "name=Grüneburgpark", [[(50.1135, 8.6600), (50.1165, 8.6600), (50.1165, 8.6680), (50.1135, 8.6680), (50.1135, 8.6600)]]),
]


def png(r, g, b, size=24):
    """A square icon of one colour with a dark border."""
    rows = b""
    for y in range(size):
        rows += b"\x00"
        for x in range(size):
            edge = x < 2 or y < 2 or x >= size - 2 or y >= size - 2
            rows += bytes((40, 40, 40, 255)) if edge else bytes((r, g, b, 255))
    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data) & 0xffffffff)
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", size, size, 8, 6, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b""))


def icons():
    mem = io.BytesIO()
    with zipfile.ZipFile(mem, "w") as z:
        z.writestr(zipfile.ZipInfo("fuel.png", (2026, 1, 1, 0, 0, 0)), png(220, 30, 30))
        z.writestr(zipfile.ZipInfo("hotel.png", (2026, 1, 1, 0, 0, 0)), png(30, 80, 220))
    return mem.getvalue()


def crossing(a, b, c, d):
    """The point where the segments a-b and c-d cross, or None."""
    den = (b[0] - a[0]) * (d[1] - c[1]) - (b[1] - a[1]) * (d[0] - c[0])
    if den == 0:
        return None
    t = ((c[0] - a[0]) * (d[1] - c[1]) - (c[1] - a[1]) * (d[0] - c[0])) / den
    u = ((c[0] - a[0]) * (b[1] - a[1]) - (c[1] - a[1]) * (b[0] - a[0])) / den
    return (round(a[0] + t * (b[0] - a[0]), 6), round(a[1] + t * (b[1] - a[1]), 6)) if 0 < t < 1 and 0 < u < 1 else None


def routing():
    """The roads as GPX tracks: crossings put into both roads, then a point every 100 m at most."""
    roads = [(label.split("\n")[0][5:], list(rings[0])) for style, zoom, label, rings in LINES if STYLES[style].startswith("highway")]
    for i, (_, r) in enumerate(roads):
        for _, s in roads[i + 1:]:
            for j in range(len(r) - 1):
                for k in range(len(s) - 1):
                    x = crossing(r[j], r[j + 1], s[k], s[k + 1])
                    if x:
                        r.insert(j + 1, x)
                        s.insert(k + 1, x)
    gpx = ['<?xml version="1.0" encoding="utf-8"?>\n<gpx version="1.1" creator="make_testland.py" xmlns="http://www.topografix.com/GPX/1/1">']
    for name, r in roads:
        points = [r[0]]
        for a, b in zip(r, r[1:]):
            n = math.ceil(math.hypot((b[0] - a[0]) * 111320, (b[1] - a[1]) * 111320 * math.cos(math.radians(a[0]))) / 100)
            points += [(a[0] + (b[0] - a[0]) * i / n, a[1] + (b[1] - a[1]) * i / n) for i in range(1, n)] + [b]
        gpx.append(" <trk><name>%s</name><trkseg>" % escape(name))
        gpx += ['  <trkpt lat="%.6f" lon="%.6f"/>' % p for p in points]
        gpx.append(" </trkseg></trk>")
    with open(ROUTING, "w", encoding="utf-8") as f:
        f.write("\n".join(gpx + ["</gpx>", ""]))


def main():
    routing()
    if os.path.exists(FILE):
        os.remove(FILE)
    db = sqlite3.connect(FILE)
    db.execute("PRAGMA page_size = 1024")
    db.executescript("""
        CREATE TABLE MapInfo (Id INTEGER PRIMARY KEY, Xml TEXT);
        CREATE TABLE Styles (Id INTEGER PRIMARY KEY, Tags TEXT);
        CREATE TABLE Pois (Id INTEGER PRIMARY KEY, StyleId INTEGER, Zoom INTEGER, Lat REAL, Lon REAL, Label TEXT, Info TEXT);
        CREATE TABLE Lines (Id INTEGER PRIMARY KEY, StyleId INTEGER, Zoom INTEGER, North REAL, South REAL, East REAL, West REAL, Label TEXT, Info TEXT, Points BLOB, Rings BLOB);
        CREATE TABLE Tiles (Id INTEGER PRIMARY KEY, StyleId INTEGER, Level INTEGER, "Top" REAL, "Left" REAL, "Bottom" REAL, "Right" REAL, Bitmap BLOB);
        CREATE TABLE RenderThemes (Name TEXT PRIMARY KEY, Xml TEXT, Icons BLOB);
    """)
    db.execute("INSERT INTO MapInfo (Id, Xml) VALUES (1, ?)", (MAPINFO,))
    db.executemany("INSERT INTO Styles (Id, Tags) VALUES (?, ?)", STYLES.items())
    db.execute("INSERT INTO RenderThemes (Name, Xml, Icons) VALUES (?, ?, ?)", (THEME, RENDERTHEME, icons()))
    db.executemany("INSERT INTO Pois (StyleId, Zoom, Lat, Lon, Label, Info) VALUES (?, ?, ?, ?, ?, ?)", POIS)
    for style, zoom, label, rings in LINES:
        points = [p for ring in rings for p in ring]
        blob = b"".join(struct.pack("<ff", lat, lon) for lat, lon in points)
        starts, n = [0], 0
        for ring in rings:
            n += len(ring)
            starts.append(n)
        area = STYLES[style].startswith("leisure")
        ringblob = b"".join(struct.pack("<i", i) for i in starts) if area else None
        lats, lons = [p[0] for p in points], [p[1] for p in points]
        db.execute("INSERT INTO Lines (StyleId, Zoom, North, South, East, West, Label, Info, Points, Rings) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                   (style, zoom, max(lats), min(lats), max(lons), min(lons), label, STYLES[style], blob, ringblob))
    db.executescript("""
        CREATE INDEX PoisLatLon ON Pois (Lat, Lon);
        CREATE INDEX LinesArea ON Lines (South, North, West, East);
        CREATE INDEX TilesLevel ON Tiles (Level);
    """)
    db.commit()
    db.execute("VACUUM")
    db.close()


if __name__ == "__main__":
    main()
