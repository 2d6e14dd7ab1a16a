/*
 * Defines a fixed catalog of school data modules, each with a list of typed fields, and checks
 * submitted form values against it. Validate finds the module by key and checks each field for
 * presence, length, number, date and choice rules. It then applies cross-field rules for marks and
 * payments. SchoolRecord holds a record's values with revision counters that decide its sync
 * label, and Change carries one edit's values with an event ID and revision numbers.
 */
namespace Zenlatec.Core;

/// <summary>
/// Validate checks only the types "number", "money" and "date"; any other type, including the
/// default "text" and "student", gets only the required and length checks. Choices are checked only
/// when non-null.
/// </summary>
public record Field(string Key, string Label, bool Required = false, string Type = "text", string[]? Choices = null);
public record Module(string Key, string Title, string Subtitle, string Icon, Field[] Fields);

public static class Catalog
{
    public static readonly Module[] Modules =
    [
        new("students", "Students", "Admissions, profiles and guardian details", "◉", new[]{
            new Field("admission","Admission number",true), new Field("name","Student name",true), new Field("class","Class",true), new Field("section","Section"), new Field("roll","Roll number"), new Field("dob","Date of birth",false,"date"), new Field("guardian","Guardian name"), new Field("phone","Guardian phone"), new Field("address","Address"), new Field("status","Status",true,"choice",new[]{"Active","Inactive","Transferred"})}),
        new("staff","Staff","Teaching and non-teaching team","♙",new[]{new Field("code","Employee code",true),new Field("name","Full name",true),new Field("designation","Designation",true),new Field("phone","Phone"),new Field("email","Email"),new Field("joined","Joining date",false,"date")}),
        new("classes","Classes & sections","Academic structure and class teachers","▦",new[]{new Field("name","Class name",true),new Field("section","Section",true),new Field("teacher","Class teacher"),new Field("session","Academic session",true)}),
        new("attendance","Attendance","Daily student presence, available offline","✓",new[]{new Field("studentId","Student record ID",true,"student"),new Field("date","Date",true,"date"),new Field("status","Status",true,"choice",new[]{"Present","Absent","Late","Leave"}),new Field("note","Note")}),
        new("payments","Fee receipts","Record collections and print local receipts","₹",new[]{new Field("studentId","Student record ID",true,"student"),new Field("receipt","Receipt number",true),new Field("date","Payment date",true,"date"),new Field("amount","Amount (INR)",true,"money"),new Field("mode","Payment mode",true,"choice",new[]{"Cash","Bank transfer","Cheque","UPI"}),new Field("note","Fee head / reference")}),
        new("marks","Examinations","Subject marks and assessment records","✎",new[]{new Field("studentId","Student record ID",true,"student"),new Field("exam","Examination",true),new Field("subject","Subject",true),new Field("score","Marks obtained",true,"number"),new Field("maximum","Maximum marks",true,"number"),new Field("session","Academic session",true)}),
        new("books","Library","Book catalogue and availability","▤",new[]{new Field("accession","Accession number",true),new Field("title","Book title",true),new Field("author","Author"),new Field("isbn","ISBN"),new Field("copies","Copies",true,"number")}),
        new("notices","Notice board","School announcements and circulars","☷",new[]{new Field("title","Title",true),new Field("date","Date",true,"date"),new Field("audience","Audience",true,"choice",new[]{"All","Students","Staff","Parents"}),new Field("message","Message",true)})
    ];

    /// <summary>
    /// Single throws if no module has the key or if two share it, so an unknown module name fails
    /// here before any field is checked.
    /// </summary>
    public static Module Get(string key) => Modules.Single(x => x.Key == key);

    public static void Validate(string module, Dictionary<string,string> values)
    {
        foreach (var field in Get(module).Fields)
        {
            // A missing key and a blank or whitespace-only value are treated the same. The trimmed
            // copy is only checked; the caller's dictionary is left unchanged.
            var value = values.GetValueOrDefault(field.Key, "").Trim();
            if (field.Required && value.Length == 0) throw new ArgumentException($"{field.Label} is required.");
            if (value.Length > 10000) throw new ArgumentException($"{field.Label} is too long.");
            if (value.Length == 0) continue;
            // NumberStyles.Number also accepts thousands separators and a sign, so "1,200" passes
            // while "-5" is rejected by n < 0. For "number", "12.5" fails because its truncation,
            // 12, differs from it; for "money" it passes.
            if ((field.Type is "number" or "money") && (!decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var n) || n < 0 || (field.Type == "number" && n != decimal.Truncate(n)))) throw new ArgumentException($"{field.Label} must be a non-negative {(field.Type == "number" ? "whole number." : "amount.")}");
            // Amounts with more than two decimals fail because rounding changes them, e.g.
            // "10.005" rounds to 10.00.
            if (field.Type == "money" && decimal.Parse(value, System.Globalization.CultureInfo.InvariantCulture) != decimal.Round(decimal.Parse(value, System.Globalization.CultureInfo.InvariantCulture),2)) throw new ArgumentException("Amounts support two decimal places.");
            // The format is exact, so "2024-3-5" fails and "2024-03-05" passes.
            if (field.Type == "date" && !DateOnly.TryParseExact(value,"yyyy-MM-dd",out _)) throw new ArgumentException($"{field.Label} must use YYYY-MM-DD.");
            // The match is exact and case-sensitive, so "active" is not accepted for "Active".
            if (field.Choices is not null && !field.Choices.Contains(value)) throw new ArgumentException($"Invalid {field.Label}.");
        }
        // This runs only after the loop, where both fields are required whole numbers, so the keys
        // exist and parse. A score of 45 against a maximum of 40 fails, and equal values pass.
        if (module=="marks" && decimal.Parse(values["score"],System.Globalization.CultureInfo.InvariantCulture)>decimal.Parse(values["maximum"],System.Globalization.CultureInfo.InvariantCulture)) throw new ArgumentException("Marks cannot exceed the maximum.");
        // The loop allows zero as non-negative, so a zero payment is rejected only here.
        if (module=="payments" && decimal.Parse(values["amount"],System.Globalization.CultureInfo.InvariantCulture)<=0) throw new ArgumentException("Payment amount must be greater than zero.");
    }
}
public record SchoolRecord(string Id,string Module,Dictionary<string,string> Data,bool Deleted,int LocalRevision,int ServerVersion,int SyncedRevision,string UpdatedAt)
{
    /// <summary>
    /// The label falls back from name to title, receipt, studentId and then Id. A present but empty
    /// value still wins, so an empty name shows as blank.
    /// </summary>
    public string DisplayName => Data.GetValueOrDefault("name", Data.GetValueOrDefault("title", Data.GetValueOrDefault("receipt", Data.GetValueOrDefault("studentId",Id))));
    /// <summary>
    /// The record is Pending whenever its local revision is ahead of the synced one, e.g.
    /// LocalRevision 3 against SyncedRevision 2.
    /// </summary>
    public string SyncState => LocalRevision>SyncedRevision ? "Pending" : "Synced";
}
public record Change(string EventId,string RecordId,string Module,Dictionary<string,string> Data,bool Deleted,int LocalRevision,int BaseVersion);
