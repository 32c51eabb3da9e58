/*
 * Data holders for a surcharge on a sale, plus an attribute that names surcharge rules. A
 * Surcharge carries a rule name, description, named parameters and product lines, and AsXElement
 * turns them into a Surcharge element. A null Params or Lines list adds no children, because
 * XElement skips null content.
 */
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;

    public class Param
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class Line
    {
        public int ProductId { get; set; }
        public decimal Amount { get; set; }

    }

    public class Surcharge
    {
        public string RuleName { get; set; }
        public string Description { get; set; }
        public List<Param> Params { get; set; }
        public List<Line> Lines { get; set; }
        /// <summary>
        /// A public field rather than a property; AsXElement writes it as the Amount child.
        /// </summary>
        public decimal Amount;

        public XElement AsXElement()
        {
            var x = new XElement("Surcharge",
                new XElement("RuleName", RuleName),
                new XElement("Description", Description),
                new XElement("Amount", Amount),
                Params != null ? from p in Params select new XElement("RuleParam", new XAttribute("name", p.Name), p.Value) : null,
                Lines != null ? from l in Lines select new XElement("Item", new XElement("ProductId", l.ProductId), new XElement("Amount", l.Amount)) : null
            );
            return x;
        }
    }

    /// <summary>
    /// indicates description of tax (or surcharge) rule
    /// </summary>
    public class SurchargeRule : Attribute
    {
        readonly string _ruleName;

        public SurchargeRule(string ruleName)
        {
            _ruleName = ruleName;
        }

        /// <summary>
        /// Virtual, so a derived attribute can return another name; this one returns the
        /// constructor argument.
        /// </summary>
        public virtual string RuleName
        {
            get { return _ruleName; }
        }
    }
}
