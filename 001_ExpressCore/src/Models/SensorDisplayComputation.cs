/*
 * A database-mapped formula tied to a SensorDisplay row through SensorDisplayID, with a data
 * index, a type and an Expression holding numbered placeholders. BuildExpression loads a
 * computation by id and puts caller-supplied strings into the placeholders. DoTheMaths then hands
 * the resulting text to NCalc for evaluation, so the two are called in that order.
 */
using NCalc;
using RedefineImpossible;
using System.Collections.Generic;

namespace Express_Core.Models
{
    [DBClass("SensorDisplayComputation")]
    public class SensorDisplayComputation : BaseDBObject
    {
        #region Private Members

        private long _SensorDisplayComputationID = long.MinValue;
        private long _SensorDisplayID = long.MinValue;
        private int _DataIndex = int.MinValue;
        private int _VariableCount = int.MinValue;
        private string _Expression = string.Empty;
        private string _Type = string.Empty;

        #endregion

        #region Public Properties

        [DBProp("SensorDisplayComputationID", IsPrimaryKey = true)]
        public long SensorDisplayComputationID
        {
            get { return _SensorDisplayComputationID; }
            set
            {
                _SensorDisplayComputationID = value;
            }
        }

        [DBProp("SensorDisplayID")]
        public long SensorDisplayID
        {
            get { return _SensorDisplayID; }
            set
            {
                _SensorDisplayID = value;
            }
        }

        [DBProp("DataIndex")]
        public int DataIndex
        {
            get { return _DataIndex; }
            set
            {
                _DataIndex = value;
            }
        }

        /// <summary>
        /// Placeholders take the form {0}, {1} and so on, matched by position to the list passed to
        /// BuildExpression, within a 255-character limit.
        /// </summary>
        [DBProp("Expression", MaxLength = 255)]
        public string Expression
        {
            get
            {
                return _Expression;
            }
            set
            {
                if (value == null)
                    _Expression = string.Empty;
                else
                    _Expression = value;
            }
        }


        [DBProp("Type", MaxLength = 25)]
        public string Type
        {
            get
            {
                return _Type;
            }
            set
            {
                if (value == null)
                    _Type = string.Empty;
                else
                    _Type = value;
            }
        }
        #endregion

        #region Public Methods
        public static SensorDisplayComputation Load(long ID)
        {
            return SensorDisplayComputation.Load<SensorDisplayComputation>(ID);
        }

        public static List<SensorDisplayComputation> LoadAll()
        {
            return SensorDisplayComputation.LoadAll<SensorDisplayComputation>();
        }

        public static List<SensorDisplayComputation> LoadBySensorDisplayID(long ID)
        {
            return SensorDisplayComputation.LoadByForeignKey<SensorDisplayComputation>("SensorDisplayID", ID);
        }

        /// <summary>
        /// Example: the Expression {0} * 1.8 + 32 with variables [20] becomes 20 * 1.8 + 32, which
        /// DoTheMaths evaluates to 68. Placeholders whose index is beyond the list stay in the
        /// text. Values are inserted verbatim, so a value containing {1} would itself be replaced
        /// on the next pass.
        /// </summary>
        public static string BuildExpression(long computationid, List<string> variables)
        {
            var computation = SensorDisplayComputation.Load<SensorDisplayComputation>(computationid);
            var expression = computation.Expression;
            for (int i = 0; i < variables.Count; i++)
            {
                expression = expression.Replace("{" + i + "}", variables[i]);
            }
            return expression;
        }

        /// <summary>
        /// Returns NCalc's result as text. Exceptions NCalc raises for malformed text reach the
        /// caller.
        /// </summary>
        public static string DoTheMaths(string expression)
        {
            return new NCalc.Expression(expression).Evaluate().ToString();
        }
        #endregion
    }
}
