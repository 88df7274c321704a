/*
 * Shows the strategies held by an AutoStrategyManager in a grid and lets the user add, edit,
 * delete, enable or disable them, and reorder them by drag or by Id. The bound collection is
 * rebuilt from GetStrategies on construction, on Refresh and whenever the manager raises
 * StrategiesChanged. Every change copies the whole collection in its current order to
 * UpdateStrategies. A drag needs three steps: a row is captured on left-button down, a move more
 * than 150 ms later starts DoDragDrop, and the row's Drop handler moves the item and saves.
 * Closing the window removes its handler from the manager.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace 图灵点击器
{
    /// <summary>
    /// AutoStrategyWindow.xaml 的交互逻辑
    /// </summary>
    public partial class AutoStrategyWindow : Window
    {
        /// <summary>
        /// Bound to the grid as ItemsSource, so its order is both the displayed order and the order
        /// handed to the manager on every save; IndexDisplay values are renumbered from positions
        /// in it.
        /// </summary>
        private readonly ObservableCollection<AutoStrategy> _strategies = new ObservableCollection<AutoStrategy>();
        /// <summary>
        /// Both constructor branches set this to AutoStrategies.json in the application base
        /// directory.
        /// </summary>
        private readonly string _strategiesFilePath;
        private readonly MainWindow _mainWindow;
        /// <summary>
        /// Either the caller's manager, which can be shared and outlive this window, or one created
        /// in the constructor; the window subscribes to its StrategiesChanged.
        /// </summary>
        private readonly AutoStrategyManager _strategyManager;
        
        // 拖拽相关变量
        private AutoStrategy _draggedStrategy;
        /// <summary>
        /// -1 together with a null _draggedStrategy means no row is captured for dragging.
        /// </summary>
        private int _draggedIndex = -1;
        /// <summary>
        /// Compared against in PreviewMouseMove; the drag starts only when the button has been held
        /// longer than 150 ms since this time.
        /// </summary>
        private DateTime _dragStartTime;
        /// <summary>
        /// Set while DoDragDrop runs, so further mouse moves cannot start a second drag.
        /// </summary>
        private bool _isDragging = false;

        /// <summary>
        /// When strategyManager is null a new AutoStrategyManager is built from mainWindow; either
        /// way the list is loaded before it is bound to the grid.
        /// </summary>
        public AutoStrategyWindow(MainWindow mainWindow, AutoStrategyManager strategyManager = null)
        {
            InitializeComponent();
            _mainWindow = mainWindow;
            
            // 使用传入的 AutoStrategyManager（后台运行），或创建新的
            if (strategyManager != null)
            {
                _strategyManager = strategyManager;
                _strategiesFilePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoStrategies.json");
                LoadStrategies();
            }
            else
            {
                _strategiesFilePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoStrategies.json");
                _strategyManager = new AutoStrategyManager(mainWindow);
                LoadStrategies();
            }
            
            StrategiesDataGrid.ItemsSource = _strategies;
            
            // 订阅策略变更事件
            _strategyManager.StrategiesChanged += OnStrategiesChanged;
            
            // 更新调度器状态（显示后台运行状态）
            UpdateScheduleStatus("调度器已在后台运行中...");
            
            // 确保窗口置顶显示
            this.Loaded += (s, e) => this.Activate();
        }

        /// <summary>
        /// 策略发生变化时的回调 - 同步到 UI 线程
        /// </summary>
        private void OnStrategiesChanged()
        {
            // Invoke marshals the reload onto the UI thread and blocks the raising thread until it
            // finishes, so the manager may raise the event from any thread.
            this.Dispatcher.Invoke(() =>
            {
                LoadStrategies();
                StrategiesDataGrid.Items.Refresh();
            });
        }

        /// <summary>
        /// Clears and refills the bound collection from the manager; any exception only goes to
        /// debug output, leaving the list empty or partly filled.
        /// </summary>
        private void LoadStrategies()
        {
            try
            {
                _strategies.Clear();
                var strategies = _strategyManager.GetStrategies();
                foreach (var strategy in strategies)
                {
                    // 设置序号显示
                    strategy.IndexDisplay = (_strategies.Count + 1).ToString();
                    _strategies.Add(strategy);
                }
                // 更新序号显示
                UpdateIndexDisplay();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"加载策略失败: {ex.Message}");
            }
        }
        
        
        /// <summary>
        /// Rewrites every IndexDisplay as its 1-based position, e.g. after deleting the second of
        /// three strategies the remaining two show 1 and 2.
        /// </summary>
        private void UpdateIndexDisplay()
        {
            for (int i = 0; i < _strategies.Count; i++)
            {
                _strategies[i].IndexDisplay = (i + 1).ToString();
            }
        }

        /// <summary>
        /// The List constructor copies the current items in order, so the manager receives a
        /// separate list rather than the bound collection.
        /// </summary>
        private void SaveStrategies()
        {
            // 使用共享的 AutoStrategyManager 更新并保存
            _strategyManager.UpdateStrategies(new System.Collections.Generic.List<AutoStrategy>(_strategies));
        }

        private void UpdateScheduleStatus(string message)
        {
            // BeginInvoke queues the text change, so when called from the constructor the text is
            // set after the current dispatcher work.
            this.Dispatcher.BeginInvoke(() =>
            {
                ScheduleStatusText.Text = message;
            });
        }

        #region 事件处理

        private void EnableCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox checkBox && checkBox.DataContext is AutoStrategy strategy)
            {
                // Saves whatever Enabled value the row's strategy holds when Click fires; the
                // status text reports that same value.
                SaveStrategies();
                // 强制刷新DataGrid显示，确保持久化状态正确显示
                StrategiesDataGrid.Items.Refresh();
                StatusText.Text = $"策略 \"{strategy.Name}\" {(strategy.Enabled ? "已启用" : "已禁用")}";
            }
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            // Passing null opens the dialog for a new strategy.
            var dialog = new EditStrategyDialog(null);
            
            if (dialog.ShowDialog() == true)
            {
                var newStrategy = dialog.GetStrategy();
                // The new strategy takes the next 1-based position at the end of the list.
                newStrategy.IndexDisplay = (_strategies.Count + 1).ToString();
                _strategies.Add(newStrategy);
                SaveStrategies();
                UpdateIndexDisplay();
                StatusText.Text = $"已添加策略: {dialog.GetStrategy().Name}";
            }
        }

        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            if (StrategiesDataGrid.SelectedItem is AutoStrategy selectedStrategy)
            {
                var dialog = new EditStrategyDialog(selectedStrategy);
                if (dialog.ShowDialog() == true)
                {
                    // 直接替换集合中的对象，确保UI更新
                    var index = _strategies.IndexOf(selectedStrategy);
                    // If the selected object is no longer in the collection, nothing is replaced,
                    // but the list is still saved and the grid refreshed.
                    if (index >= 0)
                    {
                        // 保留原始ID和序号
                        var editedStrategy = dialog.GetStrategy();
                        // The dialog returns a fresh object, so the original Id and display number
                        // are copied onto it; Id is what SortByOrderButton_Click orders by.
                        editedStrategy.Id = selectedStrategy.Id;
                        editedStrategy.IndexDisplay = selectedStrategy.IndexDisplay;
                        _strategies[index] = editedStrategy;
                    }
                    
                    SaveStrategies();
                    StrategiesDataGrid.Items.Refresh();
                    StatusText.Text = $"已编辑策略: {selectedStrategy.Name}";
                }
            }
            else
            {
                MessageBox.Show("请先选择要编辑的策略", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (StrategiesDataGrid.SelectedItem is AutoStrategy selectedStrategy)
            {
                var result = MessageBox.Show(
                    $"确定要删除策略 \"{selectedStrategy.Name}\" 吗？",
                    "确认删除",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // Removal is by object reference; renumbering follows the save so the
                    // remaining rows show consecutive numbers.
                    _strategies.Remove(selectedStrategy);
                    SaveStrategies();
                    UpdateIndexDisplay();
                    StatusText.Text = $"已删除策略: {selectedStrategy.Name}";
                }
            }
            else
            {
                MessageBox.Show("请先选择要删除的策略", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void EnableToggleButton_Click(object sender, RoutedEventArgs e)
        {
            if (StrategiesDataGrid.SelectedItem is AutoStrategy selectedStrategy)
            {
                // Toggles the strategy object in place; the grid refresh makes the rows show the
                // new value.
                selectedStrategy.Enabled = !selectedStrategy.Enabled;
                SaveStrategies();
                StrategiesDataGrid.Items.Refresh();
                StatusText.Text = $"策略 \"{selectedStrategy.Name}\" {(selectedStrategy.Enabled ? "已启用" : "已禁用")}";
            }
            else
            {
                MessageBox.Show("请先选择策略", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            LoadStrategies();
            StrategiesDataGrid.Items.Refresh();
            StatusText.Text = "已刷新";
        }

        /// <summary>
        /// Reorders by Id ascending, rebuilds the bound collection, renumbers and saves, so any
        /// order set by dragging is replaced.
        /// </summary>
        private void SortByOrderButton_Click(object sender, RoutedEventArgs e)
        {
            // 按ID排序恢复原始顺序
            var sortedStrategies = _strategies.OrderBy(s => s.Id).ToList();
            _strategies.Clear();
            foreach (var strategy in sortedStrategies)
            {
                _strategies.Add(strategy);
            }
            UpdateIndexDisplay();
            SaveStrategies();
            StrategiesDataGrid.Items.Refresh();
            StatusText.Text = "已恢复原始排序";
        }

        /// <summary>
        /// With no row selected this shows the same prompt as the Edit button.
        /// </summary>
        private void StrategiesDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // 双击打开编辑对话框
            EditButton_Click(sender, e);
        }

        #endregion

        #region 拖拽移动功能

        /// <summary>
        /// Finds the row under the pointer by walking up the visual tree from the hit element; a
        /// press that hits no row leaves the drag fields unchanged.
        /// </summary>
        private void StrategiesDataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 记录拖拽开始位置和时间
            var point = e.GetPosition(StrategiesDataGrid);
            var hit = VisualTreeHelper.HitTest(StrategiesDataGrid, point);
            
            if (hit != null)
            {
                var row = FindVisualParent<DataGridRow>(hit.VisualHit);
                if (row != null && row.DataContext is AutoStrategy strategy)
                {
                    _draggedStrategy = strategy;
                    _draggedIndex = _strategies.IndexOf(strategy);
                    _dragStartTime = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// A drag starts only with a captured row, the left button still down and more than 150 ms
        /// since the press: pressed at 0 ms, a move at 100 ms does nothing and a move at 200 ms
        /// starts it. DoDragDrop blocks until drop or cancel; any exception is swallowed and
        /// finally clears all drag state.
        /// </summary>
        private void StrategiesDataGrid_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // 检测是否开始拖拽（按住左键超过时间阈值）
            if (_draggedStrategy != null && 
                e.LeftButton == MouseButtonState.Pressed && 
                !_isDragging)
            {
                var currentTime = DateTime.Now;
                var holdTime = (currentTime - _dragStartTime).TotalMilliseconds;
                
                if (holdTime > 150)
                {
                    _isDragging = true;
                    try
                    {
                        DragDrop.DoDragDrop(StrategiesDataGrid, _draggedStrategy, DragDropEffects.Move);
                    }
                    catch { }
                    finally
                    {
                        _isDragging = false;
                        _draggedStrategy = null;
                        _draggedIndex = -1;
                    }
                }
            }
        }

        /// <summary>
        /// Releasing the button clears the capture, so a later move without a fresh press cannot
        /// start a drag.
        /// </summary>
        private void StrategiesDataGrid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _draggedStrategy = null;
            _draggedIndex = -1;
            _isDragging = false;
        }

        /// <summary>
        /// Setting Move and marking the event handled lets the row accept the drop with the move
        /// cursor.
        /// </summary>
        private void DataGridRow_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }

        private void DataGridRow_DragEnter(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }

        /// <summary>
        /// Moves the dragged strategy to the target row's index and saves. In [A,B,C,D], dropping A
        /// on C gives [B,C,A,D]; dropping D on B gives [A,D,B,C]. In both cases the dragged item
        /// takes the target's former index, which the status reports as toIndex + 1. Drops on
        /// itself, non-strategy data or items not found in the collection return without change.
        /// </summary>
        private void DataGridRow_Drop(object sender, DragEventArgs e)
        {
            if (!(sender is DataGridRow targetRow))
                return;
                
            var targetStrategy = targetRow.DataContext as AutoStrategy;
            if (targetStrategy == null)
                return;
                
            var draggedData = e.Data.GetData(typeof(AutoStrategy));
            if (!(draggedData is AutoStrategy draggedStrategy))
                return;
                
            if (draggedStrategy == targetStrategy)
                return;
                
            var fromIndex = _strategies.IndexOf(draggedStrategy);
            var toIndex = _strategies.IndexOf(targetStrategy);
            
            if (fromIndex < 0 || toIndex < 0)
                return;
                
            // 移动项目
            _strategies.Move(fromIndex, toIndex);
            
            // 更新序号显示
            UpdateIndexDisplay();
            
            // 保存
            SaveStrategies();
            
            // 选中移动后的项目
            StrategiesDataGrid.SelectedItem = draggedStrategy;
            StrategiesDataGrid.ScrollIntoView(draggedStrategy);
            
            StatusText.Text = $"已将策略 \"{draggedStrategy.Name}\" 移动到第 {toIndex + 1} 位";
        }

        /// <summary>
        /// Starts from the parent, so child itself is never returned; yields the nearest ancestor
        /// of type T, or null at the tree root.
        /// </summary>
        private static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject parentObject = VisualTreeHelper.GetParent(child);
            while (parentObject != null)
            {
                if (parentObject is T parent)
                    return parent;
                parentObject = VisualTreeHelper.GetParent(parentObject);
            }
            return null;
        }

        #endregion

        /// <summary>
        /// Removing the handler keeps a shared manager from calling into this window after it has
        /// closed.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // 取消订阅事件
            _strategyManager.StrategiesChanged -= OnStrategiesChanged;
            base.OnClosed(e);
        }

    }
}
