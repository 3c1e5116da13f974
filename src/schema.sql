-- The tables and columns that hKeys reads and writes in GCrawlerProduction.
create table tmp_missingents (id int, url nvarchar(2000));
create table tmp_missing_low_prices (id int);
create table entities (id int identity(1,1), state int, url nvarchar(2000), hkey bigint, besturlid int, dateupdated datetime, datelastvisited datetime);
create table jobs (id int, listingstatus nvarchar(50), forentityid int, State int);
create table JobStates (ID int);
create table EntityStates (ID int);
create table AttributeTypes (ID int, Name nvarchar(100));
create table JobsAttributesValues (JobID int, AttributeTypeID int, Value nvarchar(2000));
