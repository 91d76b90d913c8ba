using System.Text.Json;
using System.Text.Json.Serialization;
using Talroria.Edge.Api;
using Talroria.Edge.Licensing;

namespace Talroria.Edge.Update;
