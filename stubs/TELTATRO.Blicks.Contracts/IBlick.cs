// Stand-in for the maker's TELTATRO.Blicks.Contracts package (not served by any registry): the plug-in contract that
// a host shell calls. A shell creates each blick, lets it register its services, and shows its nav items and widgets.
using Microsoft.Extensions.DependencyInjection;

namespace TELTATRO.Blicks.Contracts;

public interface IBlick
{
    string Name { get; }
    string Version { get; }

    void ConfigureServices(IServiceCollection services);

    IEnumerable<BlickNavItem> GetNavItems();

    IEnumerable<BlickWidget> GetWidgets();
}

/// <summary>A navigation entry; one with no Href only groups its children.</summary>
public record BlickNavItem(string Title, string Href, string Icon, IReadOnlyList<BlickNavItem> Children = null);

/// <summary>A dashboard widget: a component type the shell renders with no parameters.</summary>
public record BlickWidget(string Title, Type Type);
