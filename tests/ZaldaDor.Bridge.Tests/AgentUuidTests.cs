/*
 * Checks that AgentUuid returns the same stored id across cache resets, and that a file holding a
 * non-GUID gets a new id, written back to agent.uuid, with a tab-separated history line recording
 * the reason and the previous id.
 */
using ZaldaDor.Bridge.Identity;

namespace ZaldaDor.Bridge.Tests;

public class AgentUuidTests
{
    [Fact]
    public void FirstGenerationIsKeptThenRotationRecordsThePreviousId()
    {
        var dir = TestSupport.TempDir();
        AgentUuid.ResetCacheForTesting();
        var first = AgentUuid.GetOrCreate(dir);
        AgentUuid.ResetCacheForTesting();
        Assert.Equal(first, AgentUuid.GetOrCreate(dir));

        File.WriteAllText(Path.Combine(dir, "agent.uuid"), "not a guid");
        AgentUuid.ResetCacheForTesting();
        var second = AgentUuid.GetOrCreate(dir);
        AgentUuid.ResetCacheForTesting();

        Assert.NotEqual(first, second);
        Assert.Equal(second, File.ReadAllText(Path.Combine(dir, "agent.uuid")));
        // In each history line, field 0 is the id and field 2 the reason; a rotation adds field 3
        // as previous=<old id>, and field 1 is not checked.
        var history = File.ReadAllLines(Path.Combine(dir, "agent.uuid.history")).Select(l => l.Split('\t')).ToArray();
        Assert.Equal(2, history.Length);
        Assert.Equal([first, "first-generation"], [history[0][0], history[0][2]]);
        Assert.Equal([second, "manual-rotation", "previous=" + first], [history[1][0], history[1][2], history[1][3]]);
    }
}
