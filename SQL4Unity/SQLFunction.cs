/*
 * Computes the aggregates count, sum, min and max as a running value in result. Create picks the
 * method by lower-cased name and sets its start value. Each call to function folds in one value,
 * and Init resets result so one object can aggregate group after group.
 */
using System;

namespace SQL4Unity {
	public class SQLFunction {
		public Action<object> function;
		public double result;
		public string type = string.Empty;
		public bool groupby = true;


		public SQLFunction() {}

		/// <summary>
		/// Returns null for any other name. Min and max start at the extremes of double, so the
		/// first value compared replaces them.
		/// </summary>
		public static SQLFunction Create(string name) {
			SQLFunction output = new SQLFunction();

			output.type = name.ToLower();
			switch (output.type) {
			case "count":
				output.function = output.Count;
				break;
			case "sum":
				output.function = output.Sum;
				break;
			case "min":
				output.function = output.Min;
				output.result = double.MaxValue;
				break;
			case "max":
				output.function = output.Max;
				output.result = double.MinValue;
				break;
			default:
				return null;
			}

			return output;
		}

		public static bool Validate(string name, Column column) {
			switch (name.ToLower()) {
			case "count":
				return true;
			case "sum":
			case "min":
			case "max":
				if (DataType.isNumeric(column.dataType))
					return true;
				break;
			}

			return false;
		}

		public void Init() {
			switch (type) {
			case "count":
			case "sum":
				result = 0;
				break;
			case "min":
				result = double.MaxValue;
				break;
			case "max":
				result = double.MinValue;
				break;
			}
		}
			

		/// <summary>
		/// The value is ignored; each call adds one.
		/// </summary>
		void Count(object value) {
			result ++;
		}

		void Sum(object value) {
			result += Convert.ToDouble(value);
		}

		void Min(object value) {
			double number = Convert.ToDouble(value);

			if (result > number)
				result = number;
		}

		void Max(object value) {
			double number = Convert.ToDouble(value);

			if (result < number)
				result = number;
		}
	}
}
