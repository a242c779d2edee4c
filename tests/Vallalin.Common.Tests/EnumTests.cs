using Vallalin.Common.Enums;
using Vallalin.Common.Stubs;
using Xunit;

namespace Vallalin.Common.Tests;

public class EnumTests
{
    /// <summary>
    /// Enum values are stored as their text. Where callers use several names for one value, the
    /// text written is the first declared name; the runtime keeps that only for enums of at most
    /// 32 members (larger ones are searched by halves, [Flags] ones from the end), so there the
    /// health statuses are checked: they are written in their own spelling, up to case.
    /// </summary>
    [Fact]
    public void ValuesAreWrittenUnderTheirOwnName()
    {
        var wrong = new List<string>();
        var enums = typeof(HostStatus).Assembly.GetTypes()
            .Where(t => t.IsEnum && !t.IsDefined(typeof(FlagsAttribute), false) && Enum.GetNames(t).Length <= 32);
        foreach (var type in enums)
        {
            foreach (var group in type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                         .GroupBy(f => Convert.ToInt64(f.GetValue(null))))
            {
                var written = group.First().GetValue(null)!.ToString();
                if (written != group.First().Name) wrong.Add($"{type.Name}.{group.First().Name} written as {written}");
            }
        }

        Assert.True(wrong.Count == 0, string.Join("; ", wrong));
        Assert.Equal(["OK", "WARNING", "CRITICAL"],
            new[] { HostStatus.OK, HostStatus.WARNING, HostStatus.CRITICAL }.Select(x => x.ToString("G").ToUpperInvariant()));
    }

    [Fact]
    public void StoredNamesOfEitherSpellingParseToOneValue()
    {
        Assert.Equal(HostStatus.OK, Enum.Parse<HostStatus>("ok", true));
        Assert.Equal(HostStatus.NotAuthorized, Enum.Parse<HostStatus>("WRONG_CREDENTIALS", true));
        Assert.True(HostStatus.CRITICAL > HostStatus.WARNING && HostStatus.WARNING > HostStatus.OK && HostStatus.OK > HostStatus.Unknown);
        Assert.Equal(StubMode.UseStubData, Enum.Parse<StubMode>("USE_STUBS"));
        Assert.Equal(StubMode.CollectStubData, Enum.Parse<StubMode>("SAVE_TO_STUBS"));
        Assert.Equal(EmailMessageStatus.Pending, EmailMessageStatus.New);
    }
}
