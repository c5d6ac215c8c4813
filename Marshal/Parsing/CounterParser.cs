/*
 * Produces a running integer, one value per execution. Each Execute stores the current counter
 * under the leaf's data key and then adds Increment. When a threshold is set, the counter returns
 * to StartValue once it passes that threshold. The counter lives in this instance, so it carries
 * over between calls and is reset only by the constructors, by LoadXml and by that wrap-around.
 * Settings come from the constructors or LoadXml and are saved by WriteXml.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using Marshal.Model;

namespace Marshal.Parsing
{
	public class CounterParser : Parser
	{
		public const long DefaultStartValue = 0L;

		public const long DefaultIncrement = 1L;

		protected long _start;

		protected long _increment = DefaultIncrement;

		/// <summary>
		/// Next value to emit, starting equal to StartValue; WriteXml does not save it, so a
		/// reloaded or copied parser restarts from StartValue.
		/// </summary>
		protected long _counter;

		protected long? _threshold;

		[DisplayName("Start value")]
		[Category("Settings")]
		[Description("The initial value of the counter.")]
		public long StartValue
		{
			get
			{
				return _start;
			}
			set
			{
				_start = value;
				Leaf.OnUpdateForm("CounterParser.StartValue.Set", Leaf);
			}
		}

		[Browsable(false)]
		public long Counter => _counter;

		[DisplayName("Increment")]
		[Category("Settings")]
		[Description("This constant will be added to the counter every time it is executed. You may use a positive as well as a negative increment.")]
		public long Increment
		{
			get
			{
				return _increment;
			}
			set
			{
				_increment = value;
				Leaf.OnUpdateForm("CounterParser.Increment.Set", Leaf);
			}
		}

		[DisplayName("Threshold")]
		[Category("Settings")]
		[Description("The counter will restart if it passes the threshold value.")]
		public long? Threshold
		{
			get
			{
				return _threshold;
			}
			set
			{
				_threshold = value;
				Leaf.OnUpdateForm("CounterParser.Threshold.Set", Leaf);
			}
		}

		public CounterParser(Leaf leaf) : base(leaf)
		{
			_name = "Counter";
			_description = "Returns an integer counter value.";
		}

		public CounterParser(Leaf leaf, long start, long increment, long? threshold) : this(leaf)
		{
			// The fields are set directly here, so unlike the property setters this raises no form
			// update.
			_counter = (_start = start);
			_increment = increment;
			_threshold = threshold;
		}

		public CounterParser(Leaf leaf, XmlNode xmlNode) : this(leaf)
		{
			LoadXml(xmlNode);
		}

		public CounterParser(CounterParser copy) : this(copy._leaf, copy.StartValue, copy.Increment, copy.Threshold)
		{
		}

		protected override void LoadXml(XmlNode xmlNode)
		{
			foreach (XmlNode childNode in xmlNode.ChildNodes)
			{
				if (string.Compare("StartValue", childNode.LocalName, ignoreCase: true) == 0)
				{
					try
					{
						StartValue = Convert.ToInt64(childNode.InnerText);
					}
					catch (Exception)
					{
						StartValue = DefaultStartValue;
					}
					// Only the StartValue element resets the running counter; a non-numeric value
					// sets both the start and the counter to 0.
					_counter = StartValue;
					continue;
				}
				if (string.Compare("Increment", childNode.LocalName, ignoreCase: true) == 0)
				{
					try
					{
						Increment = Convert.ToInt64(childNode.InnerText);
					}
					catch (Exception)
					{
						Increment = DefaultIncrement;
					}
					continue;
				}
				if (string.Compare("Threshold", childNode.LocalName, ignoreCase: true) == 0)
				{
					try
					{
						Threshold = Convert.ToInt64(childNode.InnerText);
					}
					catch (Exception)
					{
						// WriteXml saves a missing threshold as an empty string, which
						// Convert.ToInt64 rejects, so it reads back as null through this branch.
						Threshold = null;
					}
				}
			}
		}

		public override void WriteXml(XmlTextWriter writer)
		{
			writer.WriteStartElement("Marshal", "CounterParser", "http://www.vendor.example/Marshal");
			writer.WriteElementString("Marshal", "StartValue", "http://www.vendor.example/Marshal", StartValue.ToString());
			writer.WriteElementString("Marshal", "Increment", "http://www.vendor.example/Marshal", Increment.ToString());
			writer.WriteElementString("Marshal", "Threshold", "http://www.vendor.example/Marshal", Threshold.HasValue ? Threshold.Value.ToString() : "");
			writer.WriteEndElement();
		}

		public override void Execute(Dictionary<string, QryData> data, Dictionary<string, QryData> parentData)
		{
			BeforeExecute(data, parentData);
			if (!data.ContainsKey(_leaf.DataID()))
			{
				// The current value is emitted before the counter advances, so the first output is
				// StartValue itself.
				data.Add(_leaf.DataID(), new QryData(Counter));
			}
			else
			{
				data[_leaf.DataID()] = new QryData(Counter);
			}
			_counter += Increment;
			// A wrap needs the step to move from StartValue toward the threshold. Example: start
			// 1, increment 2, threshold 5 emits 1, 3 and 5, then the counter reaches 7, passes 5
			// and returns to 1. Likewise start 10, increment -3, threshold 4 emits 10, 7 and 4,
			// then returns to 10. A threshold on the wrong side of the start, or an increment of
			// 0, never triggers a wrap.
			if (Threshold.HasValue && ((Increment > 0 && Threshold.Value > StartValue && Counter > Threshold.Value) || (Increment < 0 && Threshold.Value < StartValue && Counter < Threshold.Value)))
			{
				_counter = StartValue;
			}
			AfterExecute(data, parentData);
		}

		public override string ToString()
		{
			List<string> list = new List<string>();
			list.Add(Name);
			list.Add(string.Format("Start = {0}", StartValue));
			list.Add(string.Format("Increment = {0}", Increment));
			if (Threshold.HasValue)
			{
				list.Add(string.Format("Threshold = {0}", Threshold.Value));
			}
			return string.Join(", ", list.ToArray());
		}
	}
}
