namespace QuameNia.Models { }

namespace QuameNia.Service { }
