/*
 * Lists the system design sections: architecture, tables, API and load.
 */
namespace RallaLio.Desktop.Shared.ViewModels;

public enum SystemDesignSection
{
    Architecture,
    Tables,
    Api,
    Load
}
