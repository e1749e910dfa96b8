/*
 * Profile of an organization attached to motion assets: contact details, locations, services, and
 * verification and partner flags.
 */
using System.Collections.Generic;

namespace GarmeDor.models
{
    public class RmpOrganization
    {
        public string id {set;get;}
        public string name {set;get;}
        public string website {set;get;}
        public string email {set;get;}
        public List<string> locations {set;get;}
        public List<string> imdb {set;get;}
        public bool isVerified {set;get;}
        public List<string> services {set;get;}
        public string short_description {set;get;}
        public bool isPreferredPartner {set;get;}
        public string short_name {set;get;}
    }

}
