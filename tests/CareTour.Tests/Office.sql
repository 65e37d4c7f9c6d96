-- The office's data for the tests: two employees (Carl with PIN 4711), two patients, a tour with
-- visits yesterday, today and tomorrow, services, templates, doctors, contacts and a vehicle.
INSERT INTO Mitarbeiter (MitarbeiterID, Name1, Name2, Kuerzel, Sex, PIN, Mobil) VALUES
 ('00000000-0000-4000-8000-00000000000a', 'Anna', 'Berger', 'AB', 'W', NULL, '0170111'),
 ('00000000-0000-4000-8000-00000000000c', 'Carl', 'Dorn', 'CD', 'M', '4711', '0170222');
INSERT INTO Patienten (AccountID, Anrede, Name1, Name2, Sex, GebDat, Strasse, PLZ, Ort, Schluessel, Tel1, Mobil, Arzt, Notizen) VALUES
 ('00000000-0000-4000-8000-0000000000a1', 'Herr', 'Meier', 'Kurt', 'M', '1940-05-01T00:00:00.000', 'Hauptstr. 1', '12345', 'Musterstadt', 'S1', '030111', '0160111', 'Dr. Huber', 'Hund im Haus'),
 ('00000000-0000-4000-8000-0000000000a2', 'Frau', 'Schulz', 'Erna', 'W', '1935-02-03T00:00:00.000', 'Nebenweg 2', '12345', 'Musterstadt', NULL, '030222', NULL, NULL, NULL);
INSERT INTO Touren (TourID, Kuerzel, Text1, Mobil) VALUES ('00000000-0000-4000-8000-0000000000f1', 'T1', 'Früh Nord', '0171999');
INSERT INTO Tourenplan (TourenplanID, TourID, MitarbeiterID, AccountID, HB, DatumUhr, Dauer, KEY_Zeittyp, Hinweis, Notizen) VALUES
 ('00000000-0000-4000-8000-0000000000b1', '00000000-0000-4000-8000-0000000000f1', '00000000-0000-4000-8000-00000000000a', '00000000-0000-4000-8000-0000000000a1', 1, strftime('%Y-%m-%dT08:00:00.000', 'now', 'localtime'), 30, 3, 'Schlüssel beim Nachbarn', 'Insulin prüfen'),
 ('00000000-0000-4000-8000-0000000000b2', '00000000-0000-4000-8000-0000000000f1', '00000000-0000-4000-8000-00000000000c', '00000000-0000-4000-8000-0000000000a2', 1, strftime('%Y-%m-%dT09:00:00.000', 'now', 'localtime'), 20, 3, NULL, NULL),
 ('00000000-0000-4000-8000-0000000000b3', '00000000-0000-4000-8000-0000000000f1', '00000000-0000-4000-8000-00000000000a', '00000000-0000-4000-8000-0000000000a2', 2, strftime('%Y-%m-%dT10:00:00.000', 'now', 'localtime', '-1 day'), 15, 3, NULL, NULL),
 ('00000000-0000-4000-8000-0000000000b4', '00000000-0000-4000-8000-0000000000f1', '00000000-0000-4000-8000-00000000000a', '00000000-0000-4000-8000-0000000000a1', 2, strftime('%Y-%m-%dT11:00:00.000', 'now', 'localtime', '+1 day'), 25, 3, NULL, NULL);
INSERT INTO ArtDerVersorgung (LEX, KEY_AV, Text1) VALUES (11, 'LK', 'Leistungskomplexe'), (11, 'HW', 'Hauswirtschaft');
INSERT INTO ArtDerLeistung (LEX, KEY_AV, KEY_AL, Text1) VALUES (11, 'LK', '01', 'Kleine Körperpflege'), (11, 'LK', '02', 'Große Körperpflege'), (11, 'HW', '15', 'Einkaufen'), (11, 'HW', '01', 'Wäsche waschen');
INSERT INTO Leistungen (TourenplanID, LEX, KEY_AV, KEY_AL, Anzahl) VALUES
 ('00000000-0000-4000-8000-0000000000b1', 11, 'LK', '01', 1), ('00000000-0000-4000-8000-0000000000b1', 11, 'LK', '02', 1);
INSERT INTO Kontakte (AccountID, Text1, Tel1) VALUES ('00000000-0000-4000-8000-0000000000a1', 'Tochter Petra', '030999');
INSERT INTO Aerzte (ArztID, Anrede, Name1, Name2, Sex, Strasse, PLZ, Ort, Tel1) VALUES ('00000000-0000-4000-8000-0000000000d1', 'Dr.', 'Huber', 'Hans', 'M', 'Praxisweg 5', '12345', 'Musterstadt', '030555');
INSERT INTO Textbausteine (Text1) VALUES ('Patient schläft'), ('Arzt informiert');
INSERT INTO Zeiterfassung (Text1) VALUES ('Stau'), ('Tanken');
INSERT INTO Fahrzeuge (FahrzeugID, Text1, kmStand) VALUES ('00000000-0000-4000-8000-0000000000e1', 'B-CT 100', 12000);
INSERT INTO Uebergabe (UebergabeID, TourID, AccountID, MitarbeiterID, Datum, HB, Notizen, LastUpdate) VALUES
 ('00000000-0000-4000-8000-0000000000c1', '00000000-0000-4000-8000-0000000000f1', '00000000-0000-4000-8000-0000000000a1', '00000000-0000-4000-8000-00000000000c', strftime('%Y-%m-%dT07:00:00.000', 'now', 'localtime', '-1 day'), 1, 'Blutdruck hoch', strftime('%Y-%m-%dT07:00:00.000', 'now', 'localtime', '-1 day'));
