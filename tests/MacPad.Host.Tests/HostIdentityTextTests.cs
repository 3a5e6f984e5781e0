/*
 * Checks text forms the host builds and reads: copied connection info with its cleaned computer
 * name, host id and relay code, and the instance record by which a newer launch decides whether
 * the running host gives way.
 */
using MacPad.Host.Session;

namespace MacPad.Host.Tests;

public class ConnectionInfoTests
{
    [Fact]
    public void Copied_connection_info_names_the_computer_host_id_and_relay_code()
    {
        // Tab, control, zero-width and outer spaces leave the name; separators leave the host id
        // and its hex is lowered; the code is upper-cased and rejoined with a hyphen.
        Assert.True(ConnectionInfoFormatter.TryFormat(
            "  Study\tPC\u0007\u200B ", "0123-4567 89AB:CDEF", "abcde fghjk", out var text));
        Assert.Equal("MacPad\nName: Study PC\nHost ID: 0123456789abcdef\nCode: ABCDE-FGHJK", text);
    }

    /// <summary>
    /// Needs exactly 16 hex digits and 10 code symbols split by a hyphen; "ilo0q" passes while a U,
    /// a missing symbol, an underscore, a wrong digit count, a non-hex digit or a null id fail.
    /// </summary>
    [Theory]
    [InlineData("0123456789abcdef", "ilo0q-RSTVW", true)]
    [InlineData("0123456789abcde", "ABCDE-FGHJK", false)]
    [InlineData("0123456789abcdef0", "ABCDE-FGHJK", false)]
    [InlineData("0123456789abcdeg", "ABCDE-FGHJK", false)]
    [InlineData(null, "ABCDE-FGHJK", false)]
    [InlineData("0123456789abcdef", "ABCDE-FGHJU", false)]
    [InlineData("0123456789abcdef", "ABCDE-FGHJ", false)]
    [InlineData("0123456789abcdef", "ABCDE_FGHJK", false)]
    public void Only_a_16_digit_host_id_and_a_10_symbol_code_make_connection_info(
        string? fingerprint, string code, bool formatted)
        => Assert.Equal(formatted, ConnectionInfoFormatter.TryFormat("PC", fingerprint, code, out _));

    /// <summary>
    /// A name with nothing printable falls back to "Computer".
    /// </summary>
    [Theory]
    [InlineData(" \t\u0001 ", "Computer")]
    [InlineData("a  b", "a b")]
    public void A_computer_name_is_cleaned_of_control_characters_and_runs_of_space(string raw, string clean)
        => Assert.Equal(clean, ConnectionInfoFormatter.CleanName(raw));

    [Fact]
    public void A_long_computer_name_keeps_128_whole_characters()
    {
        // Each emoji is a surrogate pair, so 128 whole emoji show the cut never splits a pair.
        var name = ConnectionInfoFormatter.CleanName(string.Concat(Enumerable.Repeat("\U0001F600", 200)));
        Assert.Equal(string.Concat(Enumerable.Repeat("\U0001F600", 128)), name);
    }
}

public class HostVersionTests
{
    [Fact]
    public void A_newer_launch_reads_the_running_record_and_asks_the_older_instance_to_yield()
    {
        // Parsing gives a four-part version, so 1.4.2 comes back as 1.4.2.0.
        var record = HostVersion.EncodeInstanceRecord(new Version(1, 4, 2), 4321);
        Assert.True(HostVersion.TryParseInstanceRecord(record, out var running, out var processId));
        Assert.Equal((new Version(1, 4, 2, 0), 4321), (running, processId));
        Assert.True(HostVersion.RunningInstanceShouldYield(running, new Version(1, 5)));
        Assert.False(HostVersion.RunningInstanceShouldYield(running, new Version(1, 4, 2)));
    }

    /// <summary>
    /// Missing parts count as zero and parts compare numerically, so 1.10.0 beats 1.9.9 and 10
    /// beats 9.
    /// </summary>
    [Theory]
    [InlineData("1.4.2", "1.4.3", true)]
    [InlineData("1.4", "1.4.0.0", false)]
    [InlineData("1.10.0", "1.9.9", false)]
    [InlineData("9", "10", true)]
    public void Only_a_strictly_newer_version_takes_over(string running, string launching, bool yields)
    {
        Assert.True(HostVersion.TryParse(running, out var runningVersion));
        Assert.True(HostVersion.TryParse(launching, out var launchingVersion));
        Assert.Equal(yields, HostVersion.RunningInstanceShouldYield(runningVersion, launchingVersion));
    }

    /// <summary>
    /// Keys may come in any order, with spaces around '=' and CRLF endings; the pid is read even
    /// when the version is missing or unreadable, and Format shows three parts.
    /// </summary>
    [Theory]
    [InlineData("version = 2.0.1\r\npid=77\r\n", "2.0.1", 77)]
    [InlineData("pid=77\nversion=3", "3.0.0", 77)]
    [InlineData("pid=77\n", null, 77)]
    [InlineData("version=next\npid=77", null, 77)]
    [InlineData("", null, 0)]
    public void The_instance_record_needs_a_version_line(string text, string? version, int pid)
    {
        Assert.Equal(version is not null, HostVersion.TryParseInstanceRecord(text, out var parsed, out var processId));
        if (version is not null) Assert.Equal(version, HostVersion.Format(parsed));
        Assert.Equal(pid, processId);
    }
}
