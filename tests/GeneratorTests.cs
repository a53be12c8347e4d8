// The generators driven over consumer compilations with and without System.Reactive and the async
// stand-ins: which bridges they add, and that the consumer then compiles with no errors.
using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using ReactiveUI.Primitives.SystemReactiveBridge.Generator;

namespace Tests;

public class GeneratorTests
{
    public static TheoryData<bool, bool, string[]> Cases => new()
    {
        { false, false, ["PrimitivesSystemReactiveBridgeGeneratedAttribute.g.cs", "PrimitivesSystemReactiveAsyncBridgeGeneratedAttribute.g.cs"] },
        { true, false, ["PrimitivesSystemReactiveBridgeGeneratedAttribute.g.cs", "SystemReactiveSignalBridge.g.cs", "SystemReactiveSchedulerBridge.g.cs", "PrimitivesSystemReactiveAsyncBridgeGeneratedAttribute.g.cs"] },
        { true, true, ["PrimitivesSystemReactiveBridgeGeneratedAttribute.g.cs", "SystemReactiveSignalBridge.g.cs", "SystemReactiveSchedulerBridge.g.cs", "SystemReactiveAsyncBridge.g.cs", "PrimitivesSystemReactiveAsyncBridgeGeneratedAttribute.g.cs", "SystemReactiveAsyncObservableBridge.g.cs"] },
    };

    [Theory]
    [MemberData(nameof(Cases))]
    public void GeneratorsAddTheBridgesThatTheReferencesAllowAndTheyCompile(bool reactive, bool asyncStandIns, string[] expected)
    {
        // The test host's own list also names System.Reactive and the stand-ins: they are added only when asked for.
        string[] optional = [typeof(System.Reactive.Linq.Observable).Assembly.Location, typeof(ReactiveUI.Primitives.Async.IObservableAsync<>).Assembly.Location];
        // TRUSTED_PLATFORM_ASSEMBLIES is a path-separator list of the runtime's assemblies. The
        // two optional ones are removed from it and the primitives assembly that holds ISequencer
        // is added.
        List<string> paths = [.. ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!).Split(Path.PathSeparator).Except(optional), typeof(ReactiveUI.Primitives.Concurrency.ISequencer).Assembly.Location];
        if (reactive)
        {
            paths.Add(optional[0]);
        }

        if (asyncStandIns)
        {
            paths.Add(optional[1]);
        }

        var parse = new CSharpParseOptions(LanguageVersion.Latest);
        // Distinct drops a path listed twice, e.g. the primitives assembly when the host list
        // already names it.
        var consumer = CSharpCompilation.Create(
            "Consumer",
            [CSharpSyntaxTree.ParseText("internal static class Consumer { }", parse)],
            paths.Distinct().Select(p => MetadataReference.CreateFromFile(p)),
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, nullableContextOptions: NullableContextOptions.Enable));
        // The two generators run in one driver, and Results keeps that order, so the expected
        // names list the reactive bridge files before the async ones.
        GeneratorDriver driver = CSharpGeneratorDriver.Create(
            [new SystemReactiveBridgeGenerator().AsSourceGenerator(), new SystemReactiveAsyncBridgeGenerator().AsSourceGenerator()],
            parseOptions: parse);

        driver = driver.RunGeneratorsAndUpdateCompilation(consumer, out var output, out ImmutableArray<Diagnostic> diagnostics);

        Assert.Equal(expected, driver.GetRunResult().Results.SelectMany(r => r.GeneratedSources).Select(s => s.HintName));
        // diagnostics holds only what the generators report. Compile errors in the consumer plus
        // the generated code are checked separately on output.
        Assert.Empty(diagnostics);
        Assert.Empty(output.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error));
    }
}
