using PluginsBridge.Messages;
using ProjectBuilding.Messages;

namespace ProjectBuilding.Application;

/// <summary>Turns the editor's buildable components into the built components that the code generator and the fingerprint read.</summary>
public static class Translator
{
    public static BuildedProjectComponent From(BuildableProjectComponent component) =>
        component switch
        {
            BuildablePouComponent pou           => new BuildedPouComponent(pou.Name, pou.FileName, pou.SourceCode),
            BuildableTaskComponent task         => new BuildedTaskComponent(task.Name, task.Properties, task.LinkedPrograms),
            BuildableStandardComponent standard => new BuildedStandardComponent(standard.Name, standard.Properties, standard.Children),
            _                                   => throw new ArgumentOutOfRangeException(nameof(component), component.GetType().Name, null)
        };
}
