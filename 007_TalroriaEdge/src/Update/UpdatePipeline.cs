using Talroria.Edge.Api;
using Talroria.Edge.Licensing;

namespace Talroria.Edge.Update;
