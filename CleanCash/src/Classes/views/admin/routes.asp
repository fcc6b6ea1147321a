<html><head><title><%= Title %></title></head><body>
<h1><%= Title %></h1>
<p><a href="/admin">Start</a></p>
<table border="1"><tr><th>PosId</th><th>OrgId</th><th>UnitId</th><th></th></tr>
<% foreach (CleanCash.Classes.Config.RouteElement route in routes) { %><tr><td><%= route.PosId %></td><td><%= route.OrganizationId %></td><td><%= route.UnitId %><%= Controller.UnitExists(route.UnitId) ? "" : " (missing)" %></td>
<td><form method="post" action="/admin/routes"><input type="hidden" name="PosId" value="<%= route.PosId %>"><input type="hidden" name="OrgId" value="<%= route.OrganizationId %>"><input type="hidden" name="UnitId" value="<%= route.UnitId %>"><input type="submit" name="action" value="Delete"></form></td></tr>
<% } %></table>
<h2>Add a route</h2>
<form method="post" action="/admin/routes">
PosId <input name="PosId"> or OrgId <input name="OrgId"> to UnitId <input name="UnitId">
<input type="submit" name="action" value="Add">
</form>
<h2>Rename a unit in all routes</h2>
<form method="post" action="/admin/routes">
From <input name="unitIdFrom"> to <input name="unitIdTo"> (units: <%= string.Join(", ", Controller.GetUnitIds()) %>)
<input type="submit" name="action" value="Rename">
</form>
</body></html>
