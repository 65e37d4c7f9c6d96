/*
 * Maps four-character form identifiers to display titles and to form objects. Identifiers may
 * carry a suffix, and every lookup first cuts them to their first four characters. The account
 * list starts from the static title table and appends how many matching care-process records the
 * database holds for each form, so only forms in that table are listed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using CareTour.Data;
using CareTour.Views;

namespace CareTour
{
  public static class Formulare
  {
    /// <summary>
    /// This title table decides which forms GetTitel names and which forms the lists contain. Form
    /// 1002 has a class in GetFormular but no entry here, so it is never listed and its title
    /// lookup gives the not-defined message.
    /// </summary>
    static Dictionary<string, string> formulare = new Dictionary<string, string>()
    {
      { "1007", "SIS ambulant" },
      { "1008", "Massnahmenplanung" },
      { "1303", "Sturzereignisprotokoll" },
    };

    public static string GetTitel(string kennung)
    {
      if (!string.IsNullOrEmpty(kennung))
      {
        // A non-empty identifier needs at least four characters, or Substring throws. For example,
        // "1008.1" becomes "1008", which yields "Massnahmenplanung".
        kennung = kennung.Substring(0, 4);
        if (formulare.ContainsKey(kennung))
        {
          return formulare[kennung];
        }
      }
      // This is reached for null, empty or unknown identifiers. For null or empty input the
      // message has only a double space where the identifier would be.
      return "Formular " + kennung + " nicht definiert!";
    }

    /// <summary>
    /// Builds one entry per table key, with the key as Kennung and Text1 and the title as Text2, in
    /// the dictionary's enumeration order.
    /// </summary>
    static List<ReaderItem> GetList()
    {
      var list = new List<ReaderItem>();
      foreach (var key in formulare.Keys)
      {
        var item = new ReaderItem();
        item["Kennung"] = key;
        item["Text1"] = key;
        item["Text2"] = formulare[key];
        list.Add(item);
      }
      return list;
    }

    public static async Task<List<ReaderItem>> GetList(Guid accountID)
    {
      var list = GetList();

      // Counts records per four-character prefix, taking only rows whose Kennung is exactly four
      // characters or whose characters five and six are ".1". For example, "1007" and "1007.1"
      // count, but "1007.2" does not.
      string sql = @"
SELECT SUBSTR(Kennung, 1, 4) AS Kennung, COUNT(*) AS Anzahl
FROM Pflegeprozess
WHERE AccountID=@accountID
AND (
  LENGTH(Kennung)=4
  OR SUBSTR(Kennung, 5, 2)='.1'
)
GROUP BY SUBSTR(Kennung, 1, 4)
";
      var pflegeprozesse = await Database.Default.List(sql, Database.P("@accountID", accountID));
      foreach (var f in list)
      {
        var formular = nz.String(f, "Kennung");
        foreach (var p in pflegeprozesse)
        {
          var kennung = nz.String(p, "Kennung");
          // The query groups by prefix, so at most one row matches each form and the loop can stop
          // there. For example, 3 records turn "SIS ambulant" into "SIS ambulant (3)".
          if (kennung == formular)
          {
            var anzahl = nz.Int(p, "Anzahl");
            if (anzahl > 0)
            {
              f["Text2"] = string.Format("{0} ({1})", f["Text2"], anzahl);
            }
            break;
          }
        }
      }

      return list;
    }

    /// <summary>
    /// Returns a new form instance on each call, or null for null, empty or unknown identifiers. It
    /// cuts identifiers to four characters in the same way as GetTitel.
    /// </summary>
    public static FormularBase GetFormular(string kennung)
    {
      if (!string.IsNullOrEmpty(kennung))
      {
        kennung = kennung.Substring(0, 4);
      }
      switch (kennung)
      {
        case "1002": return new Formular_1002();
        case "1007": return new Formular_1007();
        case "1008": return new Formular_1008();
        case "1303": return new Formular_1303();
      }
      return null;
    }
  }
}
