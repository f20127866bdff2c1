/*
 * Models one row of a visual filter list, and the Godot panel that edits it. FilterCondition is
 * plain data: a row is a condition (column, operator, value) or an opening or closing bracket, and
 * each row carries the AND/OR that links it to the next row. FilterRow fills its dropdowns in
 * _Ready, and Initialize then supplies the column names. GetCondition and SetCondition convert
 * between the controls and a FilterCondition, while the selection handlers show the column,
 * operator and value controls only when they apply.
 */
using Godot;
using System;
using System.Collections.Generic;

public class FilterCondition
{
    public enum RowType { Condition, OpenBracket, CloseBracket }
    public RowType Type { get; set; } = RowType.Condition;
    public bool IsEnabled { get; set; } = true;
    public string ColumnName { get; set; } = "";
    /// <summary>
    /// The default "equal" is not a dropdown label, so SetCondition leaves the operator selection
    /// unchanged for it; FilterSqlBuilder maps it to "=".
    /// </summary>
    public string Operator { get; set; } = "equal";
    public string Value { get; set; } = "";
    /// <summary>
    /// Joins this row to the following one; bracket rows carry it too.
    /// </summary>
    public string LogicalOperator { get; set; } = "AND";
}

public partial class FilterRow : PanelContainer
{
	private CheckButton _chkEnabled;
	private OptionButton _optType, _optColumn, _optOperator, _optLogic;
	private LineEdit _txtValue;
	private Button _btnDelete;
	private HBoxContainer _midRow;
	/// <summary>
	/// Receives the row itself, so one handler can serve many rows.
	/// </summary>
	public Action<FilterRow> OnDeleteRequested;

	public override void _Ready()
	{
		_chkEnabled = GetNode<CheckButton>("VBoxContainer/TopRow/ChkEnabled");
		_optType = GetNode<OptionButton>("VBoxContainer/TopRow/OptType");
		_optLogic = GetNode<OptionButton>("VBoxContainer/TopRow/OptLogic");
		_btnDelete = GetNode<Button>("VBoxContainer/TopRow/BtnDelete");
		_midRow = GetNode<HBoxContainer>("VBoxContainer/MidRow");
		_optColumn = GetNode<OptionButton>("VBoxContainer/MidRow/OptColumn");
		_optOperator = GetNode<OptionButton>("VBoxContainer/MidRow/OptOperator");
		_txtValue = GetNode<LineEdit>("VBoxContainer/TxtValue");
		_chkEnabled.ButtonPressed = true;

		_btnDelete.Text = "\uF1F8";
		_btnDelete.TooltipText = Tr("KEY_DELETE");
		_optType.FitToLongestItem = false;
		_optColumn.FitToLongestItem = false;
		_optOperator.FitToLongestItem = false;
		_optLogic.FitToLongestItem = false;
		_optColumn.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
		_optOperator.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
		OptionButtonPopupStyler.Attach(_optType);
		OptionButtonPopupStyler.Attach(_optColumn);
		OptionButtonPopupStyler.Attach(_optOperator);
		OptionButtonPopupStyler.Attach(_optLogic);

		// Index order matters: 0 is "(", 1 is the condition and 2 is ")". OnTypeSelected,
		// GetCondition and SetCondition all rely on it.
		_optType.Clear();
		_optType.AddItem("(");
		_optType.AddItem(Tr("KEY_FILTER_CONDITION"));
		_optType.AddItem(")");
		_optType.Select(1);

		// GetCondition returns the selected label text, so these labels must match
		// FilterSqlBuilder's operator names and the checks in OnOperatorSelected.
		string[] operators = {
			"=", "!=", "<", "<=", ">", ">=",
			"contains", "does not contain", "begins with", "does not begin with",
			"ends with", "does not end with", "is null", "is not null", "is empty", "is not empty",
			"is between", "is not between", "is in list", "is not in list"
		};
		_optOperator.Clear();
		foreach (var op in operators)
		{
			_optOperator.AddItem(op);
		}

		_optLogic.Clear();
		_optLogic.AddItem("AND");
		_optLogic.AddItem("OR");

		_optType.ItemSelected += OnTypeSelected;
		_optOperator.ItemSelected += OnOperatorSelected;
		_btnDelete.Pressed += () => OnDeleteRequested?.Invoke(this);

		// Select does not raise ItemSelected, so the handler is called directly to set the initial
		// visibility.
		OnTypeSelected(1);
	}

	/// <summary>
	/// Must run after _Ready has fetched _optColumn; it replaces any earlier column list.
	/// </summary>
	public void Initialize(List<string> columns)
	{
		_optColumn.Clear();
		foreach (var col in columns) _optColumn.AddItem(col);
	}

	private void OnTypeSelected(long index)
	{
		// Only index 1, the condition item, maps to 0, so both "(" and ")" hide the
		// column/operator row and the value field.
		int typeIdx = index == 0 ? 1 : (index == 1 ? 0 : 2);
		bool isCondition = (typeIdx == 0);

		_midRow.Visible = isCondition;
		if (isCondition)
		{
			// Reapplying the operator rule decides whether the value field comes back; for "is
			// null" it stays hidden.
			OnOperatorSelected(_optOperator.Selected);
		}
		else
		{
			_txtValue.Visible = false;
		}
	}

	private void OnOperatorSelected(long index)
	{
		string op = _optOperator.GetItemText((int)index);
		bool noValueNeeded = op == "is null" || op == "is not null" ||
                             op == "is empty" || op == "is not empty";
		_txtValue.Visible = !noValueNeeded;

		// Between and list operators get their own hint, because FilterSqlBuilder splits their
		// value on commas.
		if (op.Contains("between")) _txtValue.PlaceholderText = Tr("KEY_FILTER_VALUE_BETWEEN_HINT");
		else if (op.Contains("in list")) _txtValue.PlaceholderText = Tr("KEY_FILTER_VALUE_LIST_HINT");
		else _txtValue.PlaceholderText = Tr("KEY_VALUE");
	}

	public FilterCondition GetCondition()
	{
		FilterCondition cond = new FilterCondition
		{
			IsEnabled = _chkEnabled.ButtonPressed,
			Type = _optType.Selected == 0 ? FilterCondition.RowType.OpenBracket :
					(_optType.Selected == 1 ? FilterCondition.RowType.Condition : FilterCondition.RowType.CloseBracket),
			LogicalOperator = _optLogic.Text
		};

		// Bracket rows keep the defaults for column, operator and value.
		if (cond.Type == FilterCondition.RowType.Condition)
		{
			cond.ColumnName = _optColumn.Text;
			cond.Operator = _optOperator.Text;
			cond.Value = _txtValue.Text;
		}
		return cond;
	}

	public void SetCondition(FilterCondition condition)
	{
		_chkEnabled.ButtonPressed = condition.IsEnabled;
		int typeIdx = (condition.Type == FilterCondition.RowType.OpenBracket) ? 0 :
						(condition.Type == FilterCondition.RowType.Condition ? 1 : 2);
		_optType.Select(typeIdx);
		OnTypeSelected(typeIdx);

		if (condition.Type == FilterCondition.RowType.Condition)
		{
			// Matching is by exact text; if nothing matches, the current selection stays.
			for (int i = 0; i < _optColumn.ItemCount; i++)
			{
				if (_optColumn.GetItemText(i) == condition.ColumnName)
				{
					_optColumn.Select(i);
					break;
				}
			}

			for (int i = 0; i < _optOperator.ItemCount; i++)
			{
				if (_optOperator.GetItemText(i) == condition.Operator)
				{
					_optOperator.Select(i);
					break;
				}
			}
			// This runs after the operator is chosen, so the value field's visibility and hint
			// follow it. The value is stored even if the field ends up hidden.
			OnOperatorSelected(_optOperator.Selected);
			_txtValue.Text = condition.Value;
		}

		for (int i = 0; i < _optLogic.ItemCount; i++)
		{
			if (_optLogic.GetItemText(i) == condition.LogicalOperator)
			{
				_optLogic.Select(i);
				break;
			}
		}
	}
}
