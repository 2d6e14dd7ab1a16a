/*
 * Checks Catalog.Validate through the messages of the ArgumentException it throws; Error returns
 * null when the values pass. Each helper builds a valid record for one module with a single field
 * left to vary.
 */
using Zenlatec.Core;

namespace Zenlatec.Tests;

public class CatalogTests
{
    private static string? Error(string module,Dictionary<string,string> values)
    {
        try{Catalog.Validate(module,values);return null;}catch(ArgumentException ex){return ex.Message;}
    }
    private static Dictionary<string,string> Payment(string amount)=>new(){["studentId"]="s",["receipt"]="R-1",["date"]="2026-12-01",["amount"]=amount,["mode"]="Cash"};
    private static Dictionary<string,string> Marks(string score,string maximum)=>new(){["studentId"]="s",["exam"]="Term 1",["subject"]="Maths",["score"]=score,["maximum"]=maximum,["session"]="2026-27"};
    private static Dictionary<string,string> Book(string copies)=>new(){["accession"]="B-1",["title"]="Atlas",["copies"]=copies};

    [Fact]
    public void RequiredAndChoiceFields()
    {
        Assert.Null(Error("notices",new(){["title"]="Holiday",["date"]="2026-12-25",["audience"]="All",["message"]="Closed"}));
        Assert.Equal("Message is required.",Error("notices",new(){["title"]="Holiday",["date"]="2026-12-25",["audience"]="All",["message"]="  "}));
        // Choice values match by case: "all" fails where "All" passes.
        Assert.Equal("Invalid Audience.",Error("notices",new(){["title"]="Holiday",["date"]="2026-12-25",["audience"]="all",["message"]="Closed"}));
        Assert.Equal("Date must use YYYY-MM-DD.",Error("notices",new(){["title"]="Holiday",["date"]="25/12/2026",["audience"]="All",["message"]="Closed"}));
        // An empty "joined" passes, so this staff field may be left blank.
        Assert.Null(Error("staff",new(){["code"]="T-1",["name"]="Asha",["designation"]="Teacher",["joined"]=""}));
    }

    [Fact]
    public void Numbers()
    {
        // "7.0" counts as a whole number, but 7.5 and -1 do not.
        Assert.Null(Error("books",Book("7.0")));
        Assert.Equal("Copies must be a non-negative whole number.",Error("books",Book("7.5")));
        Assert.Equal("Copies must be a non-negative whole number.",Error("books",Book("-1")));
        // A score equal to the maximum passes; 51 over 50 fails.
        Assert.Null(Error("marks",Marks("50","50")));
        Assert.Equal("Marks cannot exceed the maximum.",Error("marks",Marks("51","50")));
    }

    [Fact]
    public void Money()
    {
        // A thousands separator and two decimals are accepted.
        Assert.Null(Error("payments",Payment("1,250.75")));
        Assert.Equal("Amounts support two decimal places.",Error("payments",Payment("12.505")));
        // A currency symbol makes the amount unreadable.
        Assert.Equal("Amount (INR) must be a non-negative amount.",Error("payments",Payment("₹12")));
        // Zero passes the non-negative rule, so payments need their own greater-than-zero check.
        Assert.Equal("Payment amount must be greater than zero.",Error("payments",Payment("0.00")));
    }
}
