/*
 * Plain data holders for model checking rules. A CheckingRule pairs a Source with a Value, and
 * CheckingRules groups a list of them under one ConditionType.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Vallalin.Common.Enums;

namespace Vallalin.Common.Profile
{
	    public class CheckingRule
	    {
			public string Source;
			public string Value;

			public CheckingRule() { }
	    }

	    public class CheckingRules
	    {
	        public List<CheckingRule> Rules { get; set; }
	        public ConditionType ConditionType { get; set; }

            public CheckingRules() { }            
	    }
}
