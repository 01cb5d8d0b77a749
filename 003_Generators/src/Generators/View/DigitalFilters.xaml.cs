/*
 * Edits one channel's digital filter: a check box turns a Sinc filter on or off, and a combo box
 * picks the order from 5, 7, 9 or 11. The property setters write straight into the channel's
 * filter object. Every change, and also opening the view, restarts the channel with Stop then
 * Start(true) so the new settings apply.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Generators.Device;
using GeneratorsLib;

namespace Generators.View
{
	public partial class DigitalFilters
	{
		private IDigitalFilter _digitalFilter;
		private Channel _channel;
		
	    private DigitalFilterType _selectedFilter;
		public DigitalFilterType SelectedFilter
        {
            get => _selectedFilter;
            set
            {
                _digitalFilter.TypeFilter = value;
                _selectedFilter = value;
            }
        }

	    private uint _selectedOrder;
	    public uint SelectedOrder
	    {
	        get => _selectedOrder;
	        set
	        {
	            _digitalFilter.OrderFilter = value;
	            _selectedOrder = value;
	        }
	    }

	    private bool _onFilter;
	    public bool OnFilter
	    {
	        get => _onFilter;
	        set
	        {
	            // Switching on always selects Sinc, and switching off selects None.
	            _digitalFilter.TypeFilter = value ? DigitalFilterType.Sinc : DigitalFilterType.None;
	            _onFilter = value;
	        }
	    }

	    public List<DigitalFilterEnum> Filters { get; } = new List<DigitalFilterEnum>
		{
			new DigitalFilterEnum(DigitalFilterType.None),
			new DigitalFilterEnum(DigitalFilterType.Sinc)
		};

		public List<uint> Orders { get; } = new List<uint> { 5, 7, 9, 11 };

		public DigitalFilters(Channel ch)
		{
			// Backing fields are filled directly, so reading the current settings writes nothing
			// back to the filter.
			_digitalFilter = ch.DigitalFilter;
			_selectedFilter = _digitalFilter.TypeFilter;
			_selectedOrder = _digitalFilter.OrderFilter;
			_onFilter = _digitalFilter.TypeFilter != DigitalFilterType.None;
			_channel = ch;
			InitializeComponent(); 
			ViewUpdate();

			typeFilterOnCB.IsChecked = _digitalFilter.TypeFilter != DigitalFilterType.None;
			// Handlers are attached only after the initial check state and selection are set, so
			// those assignments do not restart the channel again.
			typeFilterOnCB.Click += FilterType_OnSelected;

			Orders.ForEach(x => orderFilterCB.Items.Add(x));
			// An order outside the list makes Find return 0, which matches no item and leaves the
			// combo box without a selection.
			orderFilterCB.SelectedItem = Orders.Find(x => x.Equals(_digitalFilter.OrderFilter));
			orderFilterCB.SelectionChanged += OrderFilterCB_OnSelected;
		}

		private void FilterType_OnSelected(object sender, RoutedEventArgs e)
		{
		    if (typeFilterOnCB.IsChecked != null)
		        OnFilter = (bool) typeFilterOnCB.IsChecked;

		    ViewUpdate();
		}

		private void OrderFilterCB_OnSelected(object sender, RoutedEventArgs e)
		{
			SelectedOrder = (uint)orderFilterCB.SelectedValue;
			StopStartCh();
		}

		private void ViewUpdate()
		{
			orderFilterGroup.IsEnabled = OnFilter;
			StopStartCh();
		}

		private void StopStartCh()
		{
			_channel.Stop();
			_channel.Start(true);
		}
	}

}
