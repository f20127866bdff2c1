using System.Threading.Tasks;
using Godot;

/// <summary>
/// The hub's routes to the table designer: the Table list's "new" action and a Table card's edit
/// open it; a successful save closes it and shows the table list again.
/// </summary>
public partial class MainScreen
{
    /// <summary>Shows the table designer for a new table (tableName null) or for an existing one.</summary>
    private async Task OpenTableDesignerAsync(string tableName)
    {
        TableDesignerScreen designer = GD.Load<PackedScene>("res://TableDesignerScreen.tscn").Instantiate<TableDesignerScreen>();
        ShowScreen(designer);
        designer.TableSaved += OnTableSaved;

        // The designer reports its own load errors; the loader only covers the catalog reads.
        LoadingLayer loadingLayer = GetNode<LoadingLayer>("/root/LoadingLayer");
        loadingLayer.ShowLoader();
        try
        {
            if (tableName == null) await designer.InitializeAsync(_connData, _currentDatabase);
            else await designer.LoadTableDataAsync(_connData, _currentDatabase, tableName);
        }
        finally
        {
            loadingLayer.HideLoader();
        }
    }

    /// <summary>The designer leaves the loader up after a successful save: it is hidden here, then the list is shown again.</summary>
    private async void OnTableSaved(string tableName)
    {
        GetNode<LoadingLayer>("/root/LoadingLayer").HideLoader();
        GoBack();
        await RefreshCurrentListAsync();
    }
}
