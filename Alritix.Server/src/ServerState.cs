using System.Collections.Immutable;
using System.Net.Http;
using System.Net.Http.Json;

namespace Alritix;
