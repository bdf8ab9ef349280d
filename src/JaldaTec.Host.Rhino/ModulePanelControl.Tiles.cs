using System.Windows;
using System.Windows.Controls;
using JaldaTec.Contracts;
using JaldaTec.Fab.Ui;
using JaldaTec.Loader;
using JaldaTec.Market;

namespace JaldaTec.Host.Rhino;

public partial class ModulePanelControl
{
    /// <summary>
    /// Các ô của một module trong nhóm bố cục: module nhiều lệnh thì mỗi lệnh hiện một ô
    /// (gom thành cụm có tiêu đề khi người dùng bật "sắp theo nhóm gợi ý"), module một lệnh
    /// thì một ô. Lệnh có tên RI… được đăng ký để gõ được trên dòng lệnh Rhino.
    /// </summary>
    private IEnumerable<UIElement> BuildTilesFor(CachedModule module)
    {
        var tiles = new List<UIElement>();
        var description = Describe(module);
        var commandSet = description?.Commands;
        if (commandSet != null)
        {
            // All commands are registered before the `Shown` filter runs, so hidden commands can
            // still be typed on the command line.
            ModuleCommands.RegisterMarket(module, commandSet);
            var shown = commandSet.Commands.Where(Shown).ToList();
            // Grouping needs all three conditions: a layout exists, the module is set to group by
            // command, and the set actually has groups. Otherwise the tiles are laid out flat.
            if (_layout != null && _layout.IsGroupedByCommand(module.Name) && HasCommandGroups(commandSet))
            {
                // Group names are trimmed, and a null group becomes "". Commands without a group
                // therefore share one cluster, titled with the button or module name. `GroupBy`
                // keeps the order in which groups first appear.
                foreach (var group in shown.GroupBy(c => (c.Group ?? "").Trim()))
                {
                    var wrap = new WrapPanel();
                    foreach (var command in group)
                        wrap.Children.Add(CommandTileOf(module, command, commandSet));
                    var cluster = new StackPanel { Margin = new Thickness(0, 2, 8, 2) };
                    cluster.Children.Add(FabDesign.Themed(new TextBlock
                    {
                        Text = group.Key.Length > 0 ? group.Key : FirstNonEmpty(module.ButtonName, module.Name),
                        FontSize = 10,
                        Margin = new Thickness(2, 2, 0, 1),
                    }, TextBlock.ForegroundProperty, "RI.TextMuted"));
                    cluster.Children.Add(wrap);
                    tiles.Add(cluster);
                }
            }
            else
            {
                foreach (var command in shown)
                    tiles.Add(CommandTileOf(module, command, commandSet));
            }
            // A module with a command set returns here and never gets the single-tile fallback
            // below.
            return tiles;
        }

        // Module một lệnh; chưa đọc được mô tả thì một ô chạy được ở mọi tài liệu, không đòi chọn trước.
        var requirements = description?.Requirements;
        // Registration happens only when requirements were read. The tile below still uses
        // all-documents, no-selection and no-model defaults in that case.
        if (requirements != null)
            ModuleCommands.RegisterMarket(module, requirements);
        tiles.Add(MakeTile(module, "", FirstNonEmpty(module.ButtonName, module.Name), module.Description,
            requirements?.Documents ?? ModuleDocumentScope.All,
            requirements?.Selection ?? ModuleSelectionKind.None,
            requirements?.Model ?? ModuleModelRequirement.None,
            commandName: ModuleCommands.NameOf(requirements)));
        return tiles;
    }

    /// <summary>
    /// A blank label falls back to the command `Id`.
    /// </summary>
    private FrameworkElement CommandTileOf(CachedModule module, ModuleCommand command, ModuleLoader.ModuleCommandSet commandSet) =>
        MakeTile(module, command.Id, string.IsNullOrWhiteSpace(command.Label) ? command.Id : command.Label, command.Tooltip,
            command.SupportedDocuments, command.RequiredSelection, command.RequiredModel,
            command.IconPng, ModuleCommands.NameOf(command), commandSet);
}
