/*
 * Builds the editable cards of the table designer: one PanelContainer per column in
 * _columnsContainer and one per index in _indexesContainer. Column cards keep their database state
 * on the card itself through SetMeta (original values, a signature string and any composite
 * foreign key group), and closures tie the auto-increment, key, Null and Unique controls together
 * so that changing one re-applies the rules to the others. Index cards hold a driver-specific type
 * list, a Unique switch whose availability follows that type, and an ordered list of column rows.
 * Both builders add the card and then defer AdjustDesignerCardsLayout.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using MySqlConnector;
using Microsoft.Data.SqlClient;
using System.Text.RegularExpressions;

public partial class TableDesignerScreen : Control
{
    /// <summary>
    /// The defaults describe a blank new column: VARCHAR(255), nullable, no key. The steps run in a
    /// fixed order. Metadata is stored first, then the rows are built and the rules run once. The
    /// card is then added to _columnsContainer, and only after that are simple or composite foreign
    /// key references applied. Null is restored last for columns read from the database.
    /// </summary>
    private void AddColumnCard(
        string name = "",
        string type = "VARCHAR",
        string size = "255",
        string scale = "",
        bool isNull = true,
        string key = "None",
        bool autoInc = false,
        bool isUnique = false,
        string defValue = "",
        string fkTable = "",
        string fkColumn = "",
        string fkColumns = "",
        int fkOrdinal = -1,
        string fkGroupId = "",
        bool isExistingDbColumn = false,
        string fkConstraintName = "")
    {
        var card = new PanelContainer();
        card.CustomMinimumSize = new Vector2(DesignerColumnCardMinWidth, 0);
        card.SizeFlagsHorizontal = 0;
        ApplyColumnCardStyle(card);

        // Group metadata is written only for a non-blank fkGroupId, so a card without it carries
        // no fk_group_* keys at all. An fkOrdinal left at -1 is stored as it stands.
        if (!string.IsNullOrWhiteSpace(fkGroupId))
        {
            card.SetMeta("fk_group_id", fkGroupId);
            card.SetMeta("fk_group_table", fkTable);
            card.SetMeta("fk_group_columns", fkColumns);
            card.SetMeta("fk_group_ordinal", fkOrdinal);
        }

        // The original_* values are recorded only for columns loaded from the database that have a
        // name. A new card, or one with an empty name, carries none of them.
        if (isExistingDbColumn && !string.IsNullOrEmpty(name))
        {
            card.SetMeta("original_name", name);
            card.SetMeta("original_pk", key == "PK");
            card.SetMeta("original_auto", autoInc);
            card.SetMeta("original_unique", isUnique);
            if (!string.IsNullOrWhiteSpace(fkTable) && !string.IsNullOrWhiteSpace(fkColumn))
            {
                card.SetMeta("original_fk", true);
                card.SetMeta("original_fk_table", fkTable);
                card.SetMeta("original_fk_column", fkColumn);
                card.SetMeta("original_fk_constraint", fkConstraintName);
            }
            else
            {
                card.SetMeta("original_fk", false);
            }
            
            // Example: name "id", type "int", size "11", scale "", isNull false, key "PK", autoInc
            // true, unique false, no default and no FK gives "id_INT_11__False_PK_True_False__.".
            // C# writes the booleans as "True" or "False". Only the type is upper-cased, so a
            // change in name case also changes the signature.
            var signature = $"{name}_{type.ToUpper()}_{size}_{scale}_{isNull}_{key}_{autoInc}_{isUnique}_{defValue}_{fkTable}.{fkColumn}";
            card.SetMeta("signature", signature);
        }

        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_top", 10);
        margin.AddThemeConstantOverride("margin_bottom", 10);
        margin.AddThemeConstantOverride("margin_left", 10);
        margin.AddThemeConstantOverride("margin_right", 10);
        card.AddChild(margin);

        var vbox = new VBoxContainer();
        vbox.AddThemeConstantOverride("separation", 10);
        margin.AddChild(vbox);

        var rowIdentity = new HBoxContainer();
        rowIdentity.AddThemeConstantOverride("separation", 8);

        var txtName = new LineEdit
        {
            Text = name,
            PlaceholderText = Tr("KEY_NAME"),
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        
        // The glyph is drawn with the icon font loaded below. If that resource fails to load, the
        // button keeps its theme font.
        var btnRemove = new Button { Text = "\uF00D" };
        btnRemove.CustomMinimumSize = new Vector2(30, 0);
        var iconFont = GD.Load<FontFile>("res://fonts/Font Awesome 7 Free-Solid-900.otf");
        if (iconFont != null) btnRemove.AddThemeFontOverride("font", iconFont);
        ApplyTextFieldStyle(txtName);
        ApplyRemoveButtonStyle(btnRemove);
        // Column cards are removed through RemoveColumnCard. Index cards, by contrast, simply free
        // themselves.
        btnRemove.Pressed += () => RemoveColumnCard(card);
        
        rowIdentity.AddChild(txtName);
        rowIdentity.AddChild(btnRemove);
        vbox.AddChild(rowIdentity);

        var rowType = new HBoxContainer();
        rowType.AddThemeConstantOverride("separation", 8);
        
        var optType = new OptionButton();
        optType.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        optType.FitToLongestItem = false;
        optType.ClipText = true;
        ApplyOptionButtonStyle(optType);
        
        // A driver string containing "MSSQL" gets the SQL Server list. Every other driver, and a
        // null _connData, gets the second list.
        string[] types = _connData != null && _connData["driver"].Contains("MSSQL")
            ? new string[] { "INT", "VARCHAR", "NVARCHAR", "TEXT", "XML", "DATE", "DATETIME", "BIT", "DECIMAL", "FLOAT", "GEOGRAPHY", "GEOMETRY" }
            : new string[] { "INT", "VARCHAR", "TEXT", "DATE", "DATETIME", "BOOLEAN", "DECIMAL", "FLOAT", "GEOMETRY", "POINT", "LINESTRING", "POLYGON" };

        bool typeFound = false;
        for (int i = 0; i < types.Length; i++)
        {
            optType.AddItem(types[i]);
            // Only an exact match (ignoring case) selects an entry; "bigint" or "tinyint" is
            // appended below rather than narrowed to INT.
            if (types[i].ToLower() == type.ToLower())
            {
                optType.Select(i);
                typeFound = true;
            }
        }
        // A type matching no entry is appended upper-cased and selected. Loading "bigint", for
        // example, adds and selects "BIGINT" as a thirteenth item.
        if (!typeFound && !string.IsNullOrWhiteSpace(type))
        {
            optType.AddItem(type.ToUpper());
            optType.Select(optType.ItemCount - 1);
        }

        var txtSize = new LineEdit
        {
            Text = size,
            PlaceholderText = Tr("KEY_SIZE"),
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };

        var txtScale = new LineEdit
        {
            Text = scale,
            PlaceholderText = Tr("KEY_SCALE"),
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        ApplyTextFieldStyle(txtSize);
        ApplyTextFieldStyle(txtScale);

        // Non-digits are stripped and the caret moves back by one. Typing "25a" leaves "25" with
        // the caret after the 5. A paste holding several letters still moves the caret back only
        // one place.
        txtSize.TextChanged += (newText) => {
            var filtered = System.Text.RegularExpressions.Regex.Replace(newText, "[^0-9]", "");
            if (filtered != newText) {
                var caretPos = txtSize.CaretColumn;
                txtSize.Text = filtered;
                txtSize.CaretColumn = Math.Max(0, caretPos - 1);
            }
        };
        txtScale.TextChanged += (newText) => {
            var filtered = System.Text.RegularExpressions.Regex.Replace(newText, "[^0-9]", "");
            if (filtered != newText) {
                var caretPos = txtScale.CaretColumn;
                txtScale.Text = filtered;
                txtScale.CaretColumn = Math.Max(0, caretPos - 1);
            }
        };

        // Decides from a substring of the type name whether the size and scale boxes can be
        // edited. CHAR also matches VARCHAR and NVARCHAR, and INT matches every integer type but
        // not POINT.
        // Turning a box off also clears its text, so switching to DATE erases a typed size.
        Action<string> updateSizeScaleState = (selectedType) => {
            var normalizedType = selectedType.ToUpper();
            var supportsSize = normalizedType.Contains("VARCHAR") || normalizedType.Contains("CHAR") || normalizedType.Contains("DECIMAL") || normalizedType.Contains("FLOAT") || (normalizedType.Contains("INT") && !normalizedType.Contains("POINT")) || normalizedType.Contains("BIT");
            var supportsScale = normalizedType.Contains("DECIMAL") || normalizedType.Contains("FLOAT");

            txtSize.Editable = supportsSize;
            txtScale.Editable = supportsScale;

            if (!supportsSize) txtSize.Text = "";
            if (!supportsScale) txtScale.Text = "";
        };
        // Godot passes the selected index as a long, so it is cast before the item text is read.
        optType.ItemSelected += (index) => updateSizeScaleState(optType.GetItemText((int)index));
        // Runs once at build time so the loaded type already governs the boxes. Loading a DATE
        // column with size "255", for example, empties and locks the size box.
        updateSizeScaleState(optType.GetItemText(optType.Selected));

        rowType.AddChild(optType);
        rowType.AddChild(txtSize);
        rowType.AddChild(txtScale);
        vbox.AddChild(rowType);

        var rowFlags = new HBoxContainer();
        rowFlags.AddThemeConstantOverride("separation", 8);

        var chkNull = new CheckButton { Text = "Null", ButtonPressed = isNull };
        chkNull.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        chkNull.SizeFlagsStretchRatio = 1;
        chkNull.ClipText = true;
        var chkAuto = new CheckButton { Text = "A.I.", ButtonPressed = autoInc };
        chkAuto.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        chkAuto.SizeFlagsStretchRatio = 1;
        chkAuto.ClipText = true;

        var chkUnique = new CheckButton { Text = Tr("KEY_UNIQUE"), ButtonPressed = isUnique };
        chkUnique.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        chkUnique.SizeFlagsStretchRatio = 1;
        chkUnique.ClipText = true;
        ApplyCheckButtonStyle(chkNull);
        ApplyCheckButtonStyle(chkAuto);
        ApplyCheckButtonStyle(chkUnique);
        // hasPrimaryKeyColumn can only be true in edit mode. It holds when this column is the PK
        // or HasOriginalPrimaryKey reports one.
        bool lockedByDatabaseDefinition = isExistingDbColumn;
        bool hasPrimaryKeyColumn = _isEditMode && (key == "PK" || HasOriginalPrimaryKey());
        // On SQL Server drivers, auto-increment on a column that already exists cannot be toggled.
        // The switch keeps its loaded state and shows a tooltip instead.
        if (lockedByDatabaseDefinition && _connData != null && _connData["driver"].Contains("MSSQL"))
        {
            chkAuto.Disabled = true;
            chkAuto.TooltipText = Tr("KEY_AUTOINCREMENT_LOCKED_EXISTING_COLUMN");
        }

        rowFlags.AddChild(chkNull);
        rowFlags.AddChild(chkAuto);
        rowFlags.AddChild(chkUnique);
        vbox.AddChild(rowFlags);

        var rowConstraints = new HBoxContainer();
        rowConstraints.AddThemeConstantOverride("separation", 8);
        
        var optKey = new OptionButton();
        optKey.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        optKey.FitToLongestItem = false;
        optKey.ClipText = true;
        ApplyOptionButtonStyle(optKey);
        optKey.AddItem("None");
        optKey.AddItem("PK");
        optKey.AddItem("FK");
        
        if (key == "PK") optKey.Select(1);
        else if (key == "FK") optKey.Select(2);

        // While editing a table that has a primary key, an existing PK column locks the whole key
        // selector. Every other column only loses the PK item. A new card requested with key "PK"
        // falls back to None here.
        if (_isEditMode && hasPrimaryKeyColumn)
        {
            if (isExistingDbColumn && key == "PK")
            {
                optKey.Disabled = true;
                optKey.TooltipText = Tr("KEY_PRIMARY_KEY_EDIT_LOCKED");
            }
            else
            {
                optKey.SetItemDisabled(1, true);
                if (key == "PK") optKey.Select(0);
            }
        }

        var txtDef = new LineEdit
        {
            Text = defValue,
            PlaceholderText = Tr("KEY_DEFAULT"),
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };

        var optCollation = new OptionButton();
        optCollation.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        optCollation.FitToLongestItem = false;
        optCollation.ClipText = true;
        ApplyTextFieldStyle(txtDef);
        ApplyOptionButtonStyle(optCollation);
        // The collation list is fixed and starts on "Default". No parameter of this method selects
        // another entry.
        optCollation.AddItem("Default");
        optCollation.AddItem("utf8mb4_unicode_ci");
        optCollation.AddItem("utf8_general_ci");

        rowConstraints.AddChild(optKey);
        rowConstraints.AddChild(txtDef);
        rowConstraints.AddChild(optCollation);
        vbox.AddChild(rowConstraints);

        var rowFk = new HBoxContainer();
        rowFk.AddThemeConstantOverride("separation", 8);
        // Initial visibility comes from the key argument. After that, syncAutoIncrementRules keeps
        // it in step with the selector.
        rowFk.Visible = key == "FK";

        // Auto-increment forces Not Null and locks the Null switch. On MySQL drivers it also locks
        // Unique: on for a non-PK column and off for a PK column. Other drivers leave Unique free.
        // Without auto-increment both switches unlock, and a PK only clears Null. The FK block
        // runs last, so an FK always ends with Null and Unique off and Unique locked.
        Action syncAutoIncrementRules = () => {
            var selectedKey = optKey.GetItemText(optKey.Selected);
            if (chkAuto.ButtonPressed)
            {
                chkNull.ButtonPressed = false;
                chkNull.Disabled = true;

                if (_connData != null && _connData["driver"].Contains("MySQL"))
                {
                    if (selectedKey != "PK")
                    {
                        chkUnique.ButtonPressed = true;
                        chkUnique.Disabled = true;
                    }
                    else
                    {
                        chkUnique.ButtonPressed = false;
                        chkUnique.Disabled = true;
                    }
                }
                else
                {
                    chkUnique.Disabled = false;
                }
            }
            else
            {
                chkNull.Disabled = false;
                chkUnique.Disabled = false;
                if (selectedKey == "PK")
                {
                    chkNull.ButtonPressed = false;
                }
            }

            rowFk.Visible = selectedKey == "FK";
            if (selectedKey == "FK")
            {
                chkNull.ButtonPressed = false;
                chkUnique.ButtonPressed = false;
                chkUnique.Disabled = true;
            }
        };

        // Both handlers first fix this card's own switches and then call
        // RefreshPrimaryKeyAutoIncrementRules, which works across the designer rather than on this
        // card alone.
        chkAuto.Toggled += (_) =>
        {
            syncAutoIncrementRules();
            RefreshPrimaryKeyAutoIncrementRules();
        };
        optKey.ItemSelected += (_) =>
        {
            syncAutoIncrementRules();
            RefreshPrimaryKeyAutoIncrementRules();
        };

        var optFkReference = new OptionButton();
        // The fixed node name lets the control be found by name inside the card.
        optFkReference.Name = "OptFkReference";
        optFkReference.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        optFkReference.FitToLongestItem = false;
        optFkReference.ClipText = true;
        ApplyOptionButtonStyle(optFkReference);
        // Item 0 is the placeholder, and the targets follow in _foreignKeyTargets order. A stored
        // reference is matched when "fkTable.fkColumn" equals a target's DisplayName exactly. If
        // nothing matches, the selector stays on its default item.
        optFkReference.AddItem(Tr("KEY_SELECT_REFERENCE"));
        foreach (var target in _foreignKeyTargets)
        {
            optFkReference.AddItem(target.DisplayName);
        }

        if (!string.IsNullOrWhiteSpace(fkTable) && !string.IsNullOrWhiteSpace(fkColumn))
        {
            var selectedFkRef = $"{fkTable}.{fkColumn}";
            for (int i = 0; i < optFkReference.ItemCount; i++)
            {
                if (optFkReference.GetItemText(i) == selectedFkRef)
                {
                    optFkReference.Select(i);
                    break;
                }
            }
        }

        optFkReference.ItemSelected += (index) =>
        {
            // Choosing the placeholder (index 0) does nothing, so it does not undo a reference
            // that was already applied.
            if (index <= 0) return;

            var selectedText = optFkReference.GetItemText((int)index);
            var target = FindForeignKeyTargetByDisplayName(selectedText);
            if (target == null) return;

            // A composite target fills the whole column group through
            // ApplyCompositeForeignKeyGroup. A single-column target touches only this card.
            if (target.IsComposite)
            {
                ApplyCompositeForeignKeyGroup(card, target);
            }
            else
            {
                ApplySimpleForeignKeyReference(card, target, false);
            }
        };

        rowFk.AddChild(optFkReference);
        vbox.AddChild(rowFk);
        
        // Runs once before the card is added, so the loaded key and auto-increment state
        // immediately set the Null, Unique and FK row controls.
        syncAutoIncrementRules();

        _columnsContainer.AddChild(card);
        // Called after AddChild, so this card is among the container's children when the
        // designer-wide refresh runs.
        RefreshPrimaryKeyAutoIncrementRules();
        CallDeferred("AdjustDesignerCardsLayout");

        // Only a non-composite target found by "table.column" is applied here. The existing-column
        // flag is passed through to ApplySimpleForeignKeyReference.
        if (!string.IsNullOrWhiteSpace(fkTable) && !string.IsNullOrWhiteSpace(fkColumn))
        {
            var simpleFkRef = $"{fkTable}.{fkColumn}";
            var simpleTarget = FindForeignKeyTargetByDisplayName(simpleFkRef);
            if (simpleTarget != null && !simpleTarget.IsComposite)
            {
                ApplySimpleForeignKeyReference(card, simpleTarget, isExistingDbColumn);
            }
        }

        // The composite lookup key joins table and column list with a pipe. For example, fkTable
        // "orders" with fkColumns "a,b" looks up "orders|a,b", and the part is placed at fkOrdinal
        // within fkGroupId.
        if (!string.IsNullOrWhiteSpace(fkGroupId))
        {
            var compositeKey = $"{fkTable}|{fkColumns}";
            var compositeTarget = FindForeignKeyTargetByCompositeKey(compositeKey);
            if (compositeTarget != null)
            {
                ApplyCompositeForeignKeyPart(card, compositeTarget, fkOrdinal, fkGroupId);
            }
        }

        // The FK rules above clear Null; a column read from the database shows what it has.
        if (isExistingDbColumn) chkNull.ButtonPressed = isNull;
    }

    /// <summary>
    /// Returns the card after it has been added to _indexesContainer. A blank columns string still
    /// yields one empty column row.
    /// </summary>
    private PanelContainer AddIndexCard(string name = "", string type = "", string columns = "", bool isUnique = false)
    {
        var card = new PanelContainer();
        card.CustomMinimumSize = new Vector2(DesignerIndexCardMinWidth, 0);
        card.SizeFlagsHorizontal = 0;
        ApplyColumnCardStyle(card);

        var margin = CreateCardMargin();
        card.AddChild(margin);

        var vbox = new VBoxContainer();
        vbox.AddThemeConstantOverride("separation", 10);
        margin.AddChild(vbox);

        var rowIdentity = new HBoxContainer();
        rowIdentity.AddThemeConstantOverride("separation", 8);

        var txtName = new LineEdit
        {
            Text = name,
            PlaceholderText = Tr("KEY_INDEX_NAME"),
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };

        var btnRemove = CreateRemoveButton();
        // An index card has no other cleanup, so it is simply queued for freeing.
        btnRemove.Pressed += () => card.QueueFree();

        ApplyTextFieldStyle(txtName);
        rowIdentity.AddChild(txtName);
        rowIdentity.AddChild(btnRemove);
        vbox.AddChild(rowIdentity);

        var rowType = new HBoxContainer();
        rowType.AddThemeConstantOverride("separation", 8);

        var optType = new OptionButton();
        optType.SizeFlagsHorizontal = SizeFlags.ExpandFill;

        var uniqueBox = new HBoxContainer();
        uniqueBox.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        uniqueBox.AddThemeConstantOverride("separation", 6);
        
        // The Unique switch starts on for isUnique or a legacy type of "UNIQUE".
        // PopulateIndexTypeOptionButton then maps "UNIQUE" to the driver default, which does not
        // turn the switch back off.
        var chkUnique = new CheckButton { Text = "", ButtonPressed = isUnique || type == "UNIQUE" };
        chkUnique.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        
        var lblUnique = new Label { Text = Tr("KEY_UNIQUE"), SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
        lblUnique.VerticalAlignment = VerticalAlignment.Center;
        lblUnique.AddThemeFontSizeOverride("font_size", 14);
        lblUnique.AddThemeColorOverride("font_color", new Color("#1F2937"));

        ApplyOptionButtonStyle(optType);
        ApplyCheckButtonStyle(chkUnique);
        // This runs after the switch exists because populating the list also sets whether Unique
        // may be used.
        PopulateIndexTypeOptionButton(optType, type, chkUnique);

        uniqueBox.AddChild(chkUnique);
        uniqueBox.AddChild(lblUnique);

        rowType.AddChild(optType);
        rowType.AddChild(uniqueBox);
        vbox.AddChild(rowType);

        var columnRows = new VBoxContainer();
        columnRows.AddThemeConstantOverride("separation", 8);
        vbox.AddChild(columnRows);

        // A card with no columns still gets one blank row, so every index card shows at least one
        // column picker.
        var columnNames = SplitDesignerColumns(columns);
        if (columnNames.Count == 0)
        {
            columnNames.Add("");
        }

        foreach (var columnName in columnNames)
        {
            AddIndexColumnRow(columnRows, columnName);
        }

        var btnAddCol = new Button { Text = Tr("KEY_ADD_COLUMN") };
        btnAddCol.CustomMinimumSize = new Vector2(0, 38);
        btnAddCol.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        ApplySecondaryButtonStyle(btnAddCol);
        // Rows added from the button start with no preselected column.
        btnAddCol.Pressed += () => AddIndexColumnRow(columnRows);
        vbox.AddChild(btnAddCol);

        _indexesContainer.AddChild(card);
        CallDeferred("AdjustDesignerCardsLayout");
        return card;
    }

    /// <summary>
    /// The list is cleared and refilled for the driver. MSSQL is checked before MySQL, and any
    /// other driver gets the single "INDEX" entry. A blank, "UNIQUE" or "NORMAL" type is replaced
    /// by the driver default, because uniqueness is carried by the switch rather than by the type.
    /// </summary>
    private void PopulateIndexTypeOptionButton(OptionButton optionButton, string selectedType, CheckButton uniqueCheck)
    {
        optionButton.Clear();

        var driver = _connData?.GetValueOrDefault("driver", "") ?? "";
        if (driver.Contains("MSSQL"))
        {
            optionButton.AddItem("NONCLUSTERED");
            optionButton.AddItem("CLUSTERED");
            optionButton.AddItem("XML");
            optionButton.AddItem("SPATIAL");
        }
        else if (driver.Contains("MySQL"))
        {
            optionButton.AddItem("BTREE");
            optionButton.AddItem("FULLTEXT");
            optionButton.AddItem("SPATIAL");
        }
        else
        {
            optionButton.AddItem("INDEX");
        }

        if (string.IsNullOrWhiteSpace(selectedType) || selectedType == "UNIQUE" || selectedType == "NORMAL")
        {
            selectedType = GetDefaultIndexType(driver);
        }

        // The availability check runs right after selection so the initial type already enables or
        // disables Unique, and it runs again on every later selection.
        SelectOptionByText(optionButton, selectedType);
        UpdateIndexUniqueAvailability(optionButton, uniqueCheck);
        optionButton.ItemSelected += (_) => UpdateIndexUniqueAvailability(optionButton, uniqueCheck);
    }

    /// <summary>
    /// Each value matches the first entry that PopulateIndexTypeOptionButton adds for the same
    /// driver test.
    /// </summary>
    private string GetDefaultIndexType(string driver)
    {
        if (driver.Contains("MSSQL"))
        {
            return "NONCLUSTERED";
        }

        if (driver.Contains("MySQL"))
        {
            return "BTREE";
        }

        return "INDEX";
    }

    /// <summary>
    /// XML, SPATIAL and FULLTEXT indexes cannot be unique. Choosing one of them unchecks and locks
    /// the switch. Returning to another type unlocks it but leaves it unchecked.
    /// </summary>
    private void UpdateIndexUniqueAvailability(OptionButton optionButton, CheckButton uniqueCheck)
    {
        var selectedType = GetSelectedOptionText(optionButton);
        var supportsUnique = selectedType != "XML" && selectedType != "SPATIAL" && selectedType != "FULLTEXT";
        uniqueCheck.Disabled = !supportsUnique;
        if (!supportsUnique)
        {
            uniqueCheck.ButtonPressed = false;
        }
    }

    /// <summary>
    /// The row's position among columnRows' children is the column's position in the index. The
    /// arrow buttons move the row one place, and nothing happens at either end.
    /// </summary>
    private void AddIndexColumnRow(VBoxContainer columnRows, string selectedColumn = "")
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);

        var optColumn = new OptionButton();
        optColumn.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // The column list is filled before styling, with selectedColumn chosen when it is given.
        PopulateColumnOptionButton(optColumn, selectedColumn);
        ApplyOptionButtonStyle(optColumn);

        var btnUp = CreateIndexOrderButton("\uF062");
        var btnDown = CreateIndexOrderButton("\uF063");
        var btnRemove = CreateIndexOrderButton("\uF00D", true);

        btnUp.Pressed += () =>
        {
            int index = row.GetIndex();
            if (index > 0)
            {
                columnRows.MoveChild(row, index - 1);
            }
        };

        btnDown.Pressed += () =>
        {
            int index = row.GetIndex();
            if (index < columnRows.GetChildCount() - 1)
            {
                columnRows.MoveChild(row, index + 1);
            }
        };

        btnRemove.Pressed += () =>
        {
            // The last remaining row is never removed. Its picker is reset to item 0 instead,
            // which keeps at least one row in every index card.
            if (columnRows.GetChildCount() > 1)
            {
                row.QueueFree();
            }
            else
            {
                optColumn.Select(0);
            }
        };

        row.AddChild(optColumn);
        row.AddChild(btnUp);
        row.AddChild(btnDown);
        row.AddChild(btnRemove);
        columnRows.AddChild(row);
    }

    /// <summary>
    /// Builds a 38×38 icon button in the icon font. The danger flag switches it from the secondary
    /// icon style to the remove style.
    /// </summary>
    private Button CreateIndexOrderButton(string icon, bool danger = false)
    {
        var button = new Button { Text = icon };
        button.CustomMinimumSize = new Vector2(38, 38);
        var iconFont = GD.Load<FontFile>("res://fonts/Font Awesome 7 Free-Solid-900.otf");
        if (iconFont != null)
        {
            button.AddThemeFontOverride("font", iconFont);
        }

        if (danger)
        {
            ApplyRemoveButtonStyle(button);
        }
        else
        {
            ApplySecondaryIconButtonStyle(button);
        }

        return button;
    }
}
