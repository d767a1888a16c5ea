/*
 * Each component, named by Id, builds its result from body data, resolved parameters and context.
 */
namespace NorroRia.Pattern;

public interface IPatternComponent
{
    string Id { get; }
    PatternBuildResult Build(BasicTorsoFile body, ResolvedParameters parameters, PatternBuildContext context);
}
