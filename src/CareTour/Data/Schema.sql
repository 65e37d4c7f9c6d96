-- The database the office server hands out to the devices: every table and column the app reads
-- or writes. Ids are TEXT (Guid "d" format), dates TEXT ("yyyy-MM-ddTHH:mm:ss.fff"), flags and
-- numbers INTEGER, Anzahl and the km values REAL.

CREATE TABLE IF NOT EXISTS [System] (
 _id INTEGER PRIMARY KEY AUTOINCREMENT,
 [Database] TEXT,
 [MandantID] TEXT,
 [SyncID] TEXT,
 [SyncDate] DATETIME,
 [Message] TEXT,
 [Server] TEXT,
 [InternalServer] TEXT,
 [SharedKey] TEXT,
 [DirtyTables] TEXT,
 [Optionen] TEXT
);

CREATE TABLE IF NOT EXISTS [Log] (
 _id INTEGER PRIMARY KEY AUTOINCREMENT,
 [MitarbeiterID] TEXT,
 [Datum] DATETIME,
 [Anfang] DATETIME,
 [Ende] DATETIME,
 [AccountID] TEXT,
 [HB] INTEGER,
 [KEY_Zeittyp] INTEGER,
 [Trace] TEXT,
 [Bemerkung] TEXT
);
CREATE UNIQUE INDEX IF NOT EXISTS [Log_Key] ON [Log] ([MitarbeiterID], [Anfang]);

CREATE TABLE IF NOT EXISTS [Mitarbeiter] (
 _id INTEGER PRIMARY KEY AUTOINCREMENT,
 [MitarbeiterID] TEXT UNIQUE,
 [Name1] TEXT,
 [Name2] TEXT,
 [Kuerzel] TEXT,
 [Sex] TEXT,
 [PIN] TEXT,
 [Mobil] TEXT,
 [Tel1] TEXT
);

CREATE TABLE IF NOT EXISTS [Patienten] (
 _id INTEGER PRIMARY KEY AUTOINCREMENT,
 [AccountID] TEXT UNIQUE,
 [Anrede] TEXT,
 [Name1] TEXT,
 [Name2] TEXT,
 [Sex] TEXT,
 [GebDat] DATETIME,
 [Strasse] TEXT,
 [PLZ] TEXT,
 [Ort] TEXT,
 [Schluessel] TEXT,
 [Tel1] TEXT,
 [Tel2] TEXT,
 [Mobil] TEXT,
 [KEY_PS] INTEGER,
 [Arzt] TEXT,
 [ArztTel1] TEXT,
 [ArztTel2] TEXT,
 [Notizen] TEXT
);

CREATE TABLE IF NOT EXISTS [Touren] (
 _id INTEGER PRIMARY KEY AUTOINCREMENT,
 [TourID] TEXT UNIQUE,
 [Kuerzel] TEXT,
 [Text1] TEXT,
 [Mobil] TEXT
);

CREATE TABLE IF NOT EXISTS [Tourenplan] (
 _id INTEGER PRIMARY KEY AUTOINCREMENT,
 [TourenplanID] TEXT UNIQUE,
 [TourID] TEXT,
 [MitarbeiterID] TEXT,
 [AccountID] TEXT,
 [HB] INTEGER,
 [DatumUhr] DATETIME,
 [Dauer] INTEGER,
 [Fix] INTEGER DEFAULT 0,
 [KEY_Zeittyp] INTEGER,
 [Freitext] TEXT,
 [Hinweis] TEXT,
 [Notizen] TEXT,
 [Fertig] INTEGER DEFAULT 0,
 [Neu] INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS [Leistungen] (
 _id INTEGER PRIMARY KEY AUTOINCREMENT,
 [TourenplanID] TEXT,
 [LEX] INTEGER,
 [KEY_AV] TEXT,
 [KEY_AL] TEXT,
 [LFNR] INTEGER,
 [Anzahl] REAL,
 [Fertig] INTEGER DEFAULT 0,
 [Neu] INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS [ArtDerVersorgung] (
 _id INTEGER PRIMARY KEY AUTOINCREMENT,
 [LEX] INTEGER,
 [KEY_AV] TEXT,
 [Text1] TEXT,
 [Selected] INTEGER DEFAULT 1
);

CREATE TABLE IF NOT EXISTS [ArtDerLeistung] (
 _id INTEGER PRIMARY KEY AUTOINCREMENT,
 [LEX] INTEGER,
 [KEY_AV] TEXT,
 [KEY_AL] TEXT,
 [Text1] TEXT,
 [Selected] INTEGER DEFAULT 1
);

CREATE TABLE IF NOT EXISTS [Kontakte] (
 _id INTEGER PRIMARY KEY AUTOINCREMENT,
 [AccountID] TEXT,
 [Text1] TEXT,
 [Tel1] TEXT,
 [Tel2] TEXT,
 [Mobil] TEXT
);

CREATE TABLE IF NOT EXISTS [Aerzte] (
 _id INTEGER PRIMARY KEY AUTOINCREMENT,
 [ArztID] TEXT UNIQUE,
 [Anrede] TEXT,
 [Name1] TEXT,
 [Name2] TEXT,
 [Sex] TEXT,
 [Strasse] TEXT,
 [PLZ] TEXT,
 [Ort] TEXT,
 [Tel1] TEXT,
 [Tel2] TEXT,
 [Mobil] TEXT
);

CREATE TABLE IF NOT EXISTS [Uebergabe] (
 _id INTEGER PRIMARY KEY AUTOINCREMENT,
 [UebergabeID] TEXT UNIQUE,
 [TourID] TEXT,
 [AccountID] TEXT,
 [MitarbeiterID] TEXT,
 [Datum] DATETIME,
 [HB] INTEGER,
 [Notizen] TEXT,
 [LastUpdate] DATETIME,
 [Neu] INTEGER DEFAULT 0,
 [Trace] TEXT
);

CREATE TABLE IF NOT EXISTS [Unterschrift] (
 _id INTEGER PRIMARY KEY AUTOINCREMENT,
 [UnterschriftID] TEXT UNIQUE,
 [AccountID] TEXT,
 [MitarbeiterID] TEXT,
 [Datum] DATETIME,
 [HB] INTEGER,
 [PunkteJSON] TEXT,
 [BildBASE64] TEXT,
 [LastUpdate] DATETIME,
 [Neu] INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS [Textbausteine] (
 _id INTEGER PRIMARY KEY AUTOINCREMENT,
 [Text1] TEXT
);

CREATE TABLE IF NOT EXISTS [Zeiterfassung] (
 _id INTEGER PRIMARY KEY AUTOINCREMENT,
 [Text1] TEXT
);

CREATE TABLE IF NOT EXISTS [Queue] (
 _id INTEGER PRIMARY KEY AUTOINCREMENT,
 [QueueID] TEXT,
 [TableName] TEXT,
 [ItemID] TEXT,
 [LastUpdate] DATETIME,
 [Upload] INTEGER
);

CREATE TABLE IF NOT EXISTS [Fahrzeuge] (
 _id INTEGER PRIMARY KEY AUTOINCREMENT,
 [FahrzeugID] TEXT UNIQUE,
 [Text1] TEXT,
 [kmStand] REAL
);

CREATE TABLE IF NOT EXISTS [Fahrtenbuch] (
 _id INTEGER PRIMARY KEY AUTOINCREMENT,
 [FahrzeugID] TEXT,
 [MitarbeiterID] TEXT,
 [AccountID] TEXT,
 [Typ] TEXT,
 [DatumVon] DATETIME,
 [DatumBis] DATETIME,
 [kmVon] REAL,
 [kmBis] REAL
);
CREATE UNIQUE INDEX IF NOT EXISTS [Fahrtenbuch_Key] ON [Fahrtenbuch] ([FahrzeugID], [DatumVon], [kmVon]);

CREATE TABLE IF NOT EXISTS [Pflegeprozess] (
 _id INTEGER PRIMARY KEY AUTOINCREMENT,
 [ProzessID] TEXT UNIQUE,
 [ParentID] TEXT,
 [AccountID] TEXT,
 [Kennung] TEXT,
 [Datum] TEXT,
 [MitarbeiterID] TEXT,
 [LastUpdate] TEXT,
 [Neu] INTEGER DEFAULT 0,
 [fields] TEXT
);
