/*
 * Holds one care-process record and moves it between the Pflegeprozess table and memory. Loading
 * reads a row into typed fields and parses the fields column from JSON into a dictionary. Saving
 * writes the record back in two statements: it first creates the row if its ID is absent, then
 * updates the changeable columns. Datum is kept as a date without a time of day.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using CareTour.Data;

using Newtonsoft.Json;

namespace CareTour
{
  public class PflegeProzess
  {
    public Guid ProzessID;
    public Guid ParentID;
    public Guid AccountID;
    public string Kennung;
    public DateTime Datum;
    public Guid MitarbeiterID;
    public DateTime LastUpdate;
    /// <summary>
    /// Holds free-form form values, stored together as one JSON text column; after Load it is never
    /// null.
    /// </summary>
    public Dictionary<string, object> fields;
    public bool Neu;

    public static async Task<PflegeProzess> Load(Guid prozessID)
    {
      string sql = @"
SELECT *
FROM Pflegeprozess
WHERE ProzessID=@prozessID
";
      // Passes the row returned by Item straight into the mapping overload below.
      return Load(await Database.Default.Item(sql, Database.P("@prozessID", prozessID)));
    }

    public static PflegeProzess Load(ReaderItem item)
    {
      var info = new PflegeProzess();
      info.ProzessID = nz.Guid(item, "ProzessID");
      info.ParentID = nz.Guid(item, "ParentID");
      info.AccountID = nz.Guid(item, "AccountID");
      info.Kennung = nz.String(item, "Kennung");
      // The time part is dropped here, so a saved Datum comes back as midnight of that day.
      info.Datum = nz.DateTime(item, "Datum").Date;
      info.MitarbeiterID = nz.Guid(item, "MitarbeiterID");
      info.LastUpdate = nz.DateTime(item, "LastUpdate");
      info.Neu = nz.Bool(item, "Neu");
      var json = nz.String(item, "fields");
      info.fields = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
      // Deserializing JSON null or empty text yields null, and an empty dictionary lets callers
      // add values without checking first.
      if (info.fields == null)
      {
        info.fields = new Dictionary<string, object>();
      }

      return info;
    }

    public async Task Save()
    {
      // The insert sets only the identity columns, and only when no row with this ProzessID
      // exists. So ParentID, AccountID, Kennung and MitarbeiterID are written once, and later
      // changes to them are not stored by Save.
      string sql = @"
INSERT INTO Pflegeprozess
(ProzessID, ParentID, AccountID, Kennung, MitarbeiterID)
SELECT @prozessID, @parentID, @accountID, @kennung, @mitarbeiterID
WHERE NOT EXISTS (SELECT 1 FROM Pflegeprozess WHERE ProzessID=@prozessID)
";
      Database.Default.Execute(sql,
        Database.P("@prozessID", ProzessID),
        Database.P("@parentID", ParentID),
        Database.P("@accountID", AccountID),
        Database.P("@mitarbeiterID", MitarbeiterID),
        Database.P("@kennung", Kennung));

      string json = JsonConvert.SerializeObject(fields);
      // Runs on every save, for new and existing rows alike, and overwrites the date, timestamp,
      // flag and serialized fields.
      sql = @"
UPDATE Pflegeprozess
SET Datum=@datum, LastUpdate=@lastUpdate, Neu=@neu, fields=@fields
WHERE ProzessID=@prozessID
";
      Database.Default.Execute(sql,
        Database.P("@prozessID", ProzessID),
        Database.P("@datum", Datum),
        Database.P("@lastUpdate", LastUpdate),
        Database.P("@neu", Neu),
        Database.P("@fields", json));
      await Task.Delay(0);
    }
  }

}
