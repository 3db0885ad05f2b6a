/*
 * Holds the T-SQL text for a database health report as string constants, and runs nothing itself:
 * a caller executes each query and reads its rows. Server-wide queries read system views and DMVs
 * and give the same result from any database. The index, statistics, plan-cache,
 * scoped-configuration, recent-backup and permission queries use DB_ID() or DB_NAME(), so they
 * report on whatever database the connection is in, and the caller must set that context before
 * running them. sqlGetUserDatabases returns the online user databases that such a pass can step
 * through. sqlMailLog contains USE msdb, and that context stays on the connection for any later
 * command sent on it.
 */
namespace SQLTempo
{
    using System;
    /// <summary>
    /// Every member is a compile-time constant, so the text is fixed for the whole program. WITH
    /// (NOLOCK) reads without taking shared locks and can return uncommitted rows, and OPTION
    /// (RECOMPILE) builds a fresh plan on each run instead of reusing a cached one.
    /// </summary>
    internal class SQLCommon
    {
        /// <summary>
        /// Returns the instance name as one row with a single ServerName column.
        /// </summary>
        public const string sqlServerName = @"SELECT @@SERVERNAME As ServerName";

        /// <summary>
        /// Joins product version, patch level and edition into one string with single spaces
        /// between them.
        /// </summary>
        public const string sqlGetVersion = @"SELECT CAST(SERVERPROPERTY('productversion') as nvarchar(max)) + ' ' 
	        + CAST(SERVERPROPERTY ('productlevel') as nvarchar(max))
            + ' ' + CAST(SERVERPROPERTY ('edition') as nvarchar(max))";

        /// <summary>
        /// Measures uptime from the create date of tempdb, which is rebuilt at each start. With
        /// 1500 minutes, 1500/1440 gives 1 day, (1500%1440)/60 gives 1 hour and 1500%60 gives 0, so
        /// the result is "1 day(s), 1 hour(s), 0min". NULLIF turns a zero day or hour part into
        /// NULL and COALESCE then drops it, so 45 minutes reads "45min". Minutes are always shown.
        /// </summary>
        public const string sqlUpTime = @"SELECT COALESCE(NULLIF(CAST((DATEDIFF(mi,create_date,GetDate())/1440 ) as varchar),'0') + ' day(s), ','')
	        + COALESCE(NULLIF(CAST(((DATEDIFF(mi,create_date,GetDate())%1440)/60) as varchar),'0') + ' hour(s), ','')
	        + CAST((DATEDIFF(mi,create_date,GetDate())%60) as varchar) + 'min' AS UpTime
            FROM sys.databases 
            WHERE NAME='tempdb'";

        /// <summary>
        /// SYSDATETIMEOFFSET carries the server's UTC offset along with the local time.
        /// </summary>
        public const string sqlCurrentTime = @"SELECT SYSDATETIMEOFFSET();";

        /// <summary>
        /// value is the configured setting and value_in_use is the running one. Where they differ,
        /// the change is not yet active.
        /// </summary>
        public const string sqlConfiguration = @"SELECT name, value, value_in_use, minimum, maximum, [description], is_dynamic, is_advanced
			FROM sys.configurations WITH (NOLOCK)
			ORDER BY name OPTION (RECOMPILE);";

        /// <summary>
        /// Joins failed mail items to their event-log entries by mailitem_id, so an item with
        /// several log entries appears once per entry. Only the last seven days are kept, and the
        /// newest are listed first.
        /// </summary>
        public const string sqlMailLog = @"USE msdb;  
			SELECT items.subject,  
				items.last_mod_date  
				,l.description
				,recipients AS emailTO
				,copy_recipients AS emailCC
				,blind_copy_recipients AS emailBC
				FROM dbo.sysmail_faileditems (NOLOCK) as items  
			INNER JOIN dbo.sysmail_event_log (NOLOCK) AS l  
				ON items.mailitem_id = l.mailitem_id  
				where items.last_mod_date >= GetDate() - 7 AND items.last_mod_date <= GetDate()
			order by 2 desc";
		
		/// <summary>
		/// Gives one row per server service, with its account, startup type, status and whether
		/// instant file initialization is on.
		/// </summary>
		public const string sqlServicesInfo = @"SELECT servicename, process_id, startup_type_desc, status_desc,
			last_startup_time, service_account, is_clustered, cluster_nodename, [filename],
			instant_file_initialization_enabled
			FROM sys.dm_server_services WITH (NOLOCK) OPTION (RECOMPILE)";

        /// <summary>
        /// Returns one row per database except tempdb. Sizes come from performance counters in KB
        /// and are divided by 1024 for MB. Log Used % is rounded to two places before the multiply,
        /// so used 512 of 2048 gives 0.25 and then 25.00. Only backups from the last 30 days are
        /// joined, and MAX over each CASE picks the latest finish for D (full), I (differential)
        /// and L (log). The master_files join repeats rows once per file. The GROUP BY collapses
        /// them, and MAX is not changed by the repeats. Rows with a zero log-size counter are
        /// dropped, and that counter is the Log Used % divisor.
        /// </summary>
        public const string sqlBackup = @"SELECT ISNULL(d.[name], bs.[database_name]) AS [Database], d.recovery_model_desc AS [Recovery Model], 
            d.log_reuse_wait_desc AS [Log Reuse Wait Desc],
	        CONVERT(DECIMAL(18,2), ds.cntr_value/1024.0) AS [Total Data File Size on Disk (MB)],
	        CONVERT(DECIMAL(18,2), ls.cntr_value/1024.0) AS [Total Log File Size on Disk (MB)], 
	        CAST(CAST(lu.cntr_value AS FLOAT) / CAST(ls.cntr_value AS FLOAT) AS DECIMAL(18,2)) * 100 AS [Log Used %],
            MAX(CASE WHEN bs.[type] = 'D' THEN bs.backup_finish_date ELSE NULL END) AS [Last Full Backup],
	        MAX(CASE WHEN bs.[type] = 'D' THEN CONVERT (BIGINT, bs.compressed_backup_size / 1048576 ) ELSE NULL END) AS [Last Full Compressed Backup Size (MB)],
	        MAX(CASE WHEN bs.[type] = 'D' THEN CONVERT (DECIMAL(18,2), bs.backup_size /bs.compressed_backup_size ) ELSE NULL END) AS [Backup Compression Ratio],
            MAX(CASE WHEN bs.[type] = 'I' THEN bs.backup_finish_date ELSE NULL END) AS [Last Differential Backup],
            MAX(CASE WHEN bs.[type] = 'L' THEN bs.backup_finish_date ELSE NULL END) AS [Last Log Backup],
	        DATABASEPROPERTYEX ((d.[name]), 'LastGoodCheckDbTime') AS [Last Good CheckDB]
            FROM sys.databases AS d WITH (NOLOCK)
            INNER JOIN sys.master_files as mf WITH (NOLOCK)
            ON d.database_id = mf.database_id
            LEFT OUTER JOIN msdb.dbo.backupset AS bs WITH (NOLOCK)
            ON bs.[database_name] = d.[name]
            AND bs.backup_finish_date > GETDATE()- 30
            LEFT OUTER JOIN sys.dm_os_performance_counters AS lu WITH (NOLOCK)
            ON d.name = lu.instance_name
            LEFT OUTER JOIN sys.dm_os_performance_counters AS ls WITH (NOLOCK)
            ON d.name = ls.instance_name
            INNER JOIN sys.dm_os_performance_counters AS ds WITH (NOLOCK)
            ON d.name = ds.instance_name
            WHERE d.name <> N'tempdb'
            AND lu.counter_name LIKE N'Log File(s) Used Size (KB)%' 
            AND ls.counter_name LIKE N'Log File(s) Size (KB)%'
            AND ds.counter_name LIKE N'Data File(s) Size (KB)%'
            AND ls.cntr_value > 0 
            GROUP BY ISNULL(d.[name], bs.[database_name]), d.recovery_model_desc, d.log_reuse_wait_desc, d.[name],
                     CONVERT(DECIMAL(18,2), ds.cntr_value/1024.0),
	                 CONVERT(DECIMAL(18,2), ls.cntr_value/1024.0), 
                     CAST(CAST(lu.cntr_value AS FLOAT) / CAST(ls.cntr_value AS FLOAT) AS DECIMAL(18,2)) * 100
            ORDER BY d.recovery_model_desc, d.[name] OPTION (RECOMPILE);";
        
        /// <summary>
        /// xp_enumerrorlogs lists the current and archived error logs into #ErrorLogs. The cursor
        /// then reads every one of them into #ErrorLog with sp_readerrorlog, whatever its date, and
        /// the seven-day window applies only at the final SELECT. A pattern without a wildcard,
        /// such as 'Backup', acts as an exact match. SET NOCOUNT ON stops the inserts from sending
        /// row-count messages ahead of the result set. Both temp tables are dropped at the end of
        /// the batch.
        /// </summary>
        public const string sqlErrorLog = @"SET NOCOUNT ON
			CREATE TABLE #ErrorLog(
				LogDate datetime,
				ErrorSource nvarchar(max),
				ErrorMessage nvarchar(max)
			)

			CREATE TABLE #ErrorLogs(
				ID INT primary key not null,
				LogDate DateTime NOT NULL,
				LogFileSize bigint
			)

			--Get a list of available error logs
			INSERT INTO #ErrorLogs(ID,LogDate,LogFileSize)
			EXEC master.dbo.xp_enumerrorlogs

			DECLARE @ErrorLogID int

			DECLARE cErrorLogs CURSOR FOR
				SELECT ID
				FROM #ErrorLogs
				--WHERE LogDate >= @MinDate

			OPEN cErrorLogs
			FETCH NEXT FROM cErrorLogs INTO @ErrorLogID
			-- Read applicable error logs into the #errorlog table
			WHILE @@FETCH_STATUS = 0
			BEGIN
				INSERT INTO #ErrorLog(LogDate,ErrorSource,ErrorMessage)
				exec sp_readerrorlog @ErrorLogID
				FETCH NEXT FROM cErrorLogs INTO @ErrorLogID
			END

			CLOSE cErrorLogs
			DEALLOCATE cErrorLogs

			select * from #ErrorLog 
			WHERE ERRORSOURCE NOT LIKE 'Backup'
			AND ErrorMessage NOT LIKE '%This is an informational message%'
			AND ErrorMessage NOT LIKE 'Authentication mode is%'
			AND ErrorMessage NOT LIKE 'System Manufacturer%'
			AND ErrorMessage NOT LIKE 'All rights reserved.'
			AND ErrorMessage NOT LIKE 'Server Process ID is%'
			AND ErrorMessage NOT LIKE 'Starting up database%'
			AND ErrorMessage NOT LIKE 'Registry startup parameters%'
			AND ErrorMessage NOT LIKE '(c)%'
			AND ErrorMessage NOT LIKE 'Server is listening on%'
			AND ErrorMessage NOT LIKE 'Server local connection provider is ready to accept connection on%'
			AND ErrorMessage NOT LIKE 'Logging SQL Server messages in file%'
			AND ErrorMessage <> 'Clearing tempdb database.'
			AND ErrorMessage <> 'Using locked pages for buffer pool.'
			AND ErrorMessage <> 'Service Broker manager has started.'
			AND LogDate >= GetDate() - 7 AND LogDate <= GetDate()
			order by 1 desc

			DROP TABLE #ErrorLog
			DROP TABLE #ErrorLogs";

        /// <summary>
        /// Physical cores are sockets times cores per socket, so 2 sockets of 8 cores gives 16.
        /// Memory is converted from KB to MB, and uptime is in whole hours.
        /// </summary>
        public const string sqlHardwareInfo = @"SELECT cpu_count AS [Logical CPU Count], scheduler_count, 
			(socket_count * cores_per_socket) AS [Physical Core Count], 
			socket_count AS [Socket Count], cores_per_socket, numa_node_count,
			physical_memory_kb/1024 AS [Physical Memory (MB)], 
			max_workers_count AS [Max Workers Count], 
			affinity_type_desc AS [Affinity Type], 
			sqlserver_start_time AS [SQL Server Start Time],
			DATEDIFF(hour, sqlserver_start_time, GETDATE()) AS [SQL Server Up Time (hrs)],
			virtual_machine_type_desc AS [Virtual Machine Type], 
			softnuma_configuration_desc AS [Soft NUMA Configuration], 
			sql_memory_model_desc
			FROM sys.dm_os_sys_info WITH (NOLOCK) OPTION (RECOMPILE)";

        /// <summary>
        /// Joins each suspect page to its file in sys.master_files on both database and file id, so
        /// the logical name and physical path appear beside the page.
        /// </summary>
        public const string sqlSuspectsPages = @"SELECT DB_NAME(sp.database_id) AS [Database Name], 
        	sp.[file_id], sp.page_id, sp.event_type, 
        	sp.error_count, sp.last_update_date,
        	mf.name AS [Logical Name], mf.physical_name AS [File Path]
        	FROM msdb.dbo.suspect_pages AS sp WITH (NOLOCK)
        	INNER JOIN sys.master_files AS mf WITH (NOLOCK)
        	ON mf.database_id = sp.database_id 
        	AND mf.file_id = sp.file_id
        	ORDER BY sp.database_id OPTION (RECOMPILE);";

        /// <summary>
        /// Each database file maps to a volume, and many files share one. DISTINCT keeps a single
        /// row per volume. Bytes are divided by 2^30 for GB, and the "* 1." forces decimal
        /// division, so 50 GB free of 200 GB gives 25.00 % free.
        /// </summary>
        public const string sqlVolumeInfo = @"SELECT DISTINCT vs.volume_mount_point, vs.file_system_type, vs.logical_volume_name, 
			CONVERT(DECIMAL(18,2), vs.total_bytes/1073741824.0) AS [Total Size (GB)],
			CONVERT(DECIMAL(18,2), vs.available_bytes/1073741824.0) AS [Available Size (GB)],  
			CONVERT(DECIMAL(18,2), vs.available_bytes * 1. / vs.total_bytes * 100.) AS [Space Free %],
			vs.supports_compression, vs.is_compressed, 
			vs.supports_sparse_files, vs.supports_alternate_streams
			FROM sys.master_files AS f WITH (NOLOCK)
			CROSS APPLY sys.dm_os_volume_stats(f.database_id, f.[file_id]) AS vs 
			ORDER BY vs.volume_mount_point OPTION (RECOMPILE);";

        /// <summary>
        /// The cursor visits online user databases only: ids above 4 skip the system databases, and
        /// a null source_database_id skips snapshots. For each one, sp_executesql runs a batch that
        /// begins with USE, so sys.database_files and FILEPROPERTY see that database. The nested
        /// batch can still insert into #FileStats because a temp table is visible to the scopes it
        /// calls. Quotes are doubled because the inner text sits inside an N'' literal. Sizes are 8
        /// KB pages, so /128 gives MB with integer truncation. Below 1024 MB a size is shown in MB,
        /// and above that it is rounded to one decimal of GB: 256000 pages is 1.95 GB, rounded to
        /// 2.0 and shown as "2 GB". A max_size of -1 shows as "unlimited". A percent growth shows
        /// with a "%" sign, and a zero growth shows as "none".
        /// </summary>
        public const string sqlDatabaseFiles = @"CREATE TABLE #FileStats(
				[db] sysname not null,
				[name] [sysname] not null,
				[file_group] [sysname] null,
				[physical_name] [nvarchar](260) NOT NULL,
				[type_desc] [nvarchar](60) NOT NULL,
				[size] [varchar](33) NOT NULL,
				[space_used] [varchar](33)  NULL,
				[free_space] [varchar](33)  NULL,
				[pct_used] [float]  NULL,
				[max_size] [varchar](33) NOT NULL,
				[growth] [varchar](33) NOT NULL
			) 
			DECLARE @DB sysname
			DECLARE cDBs CURSOR FOR
				SELECT [name] FROM sys.databases
				WHERE [database_id]>4
				AND source_database_id IS NULL
				AND state = 0 --ONLINE
				ORDER BY name
			
			OPEN cDBs
			FETCH NEXT FROM cDBs INTO @DB
			WHILE @@FETCH_STATUS = 0
			BEGIN
				DECLARE @SQL nvarchar(max)
				SET @SQL = N'USE ' + QUOTENAME(@DB) + ';
					INSERT INTO #FileStats(db,name,file_group,physical_name,type_desc,size,space_used,free_space,[pct_used],max_size,growth)
					select DB_NAME() db,
					f.name,
					fg.name as file_group,
					f.physical_name,
					f.type_desc,
					CASE WHEN (f.size/128) < 1024 THEN CAST(f.size/128 as varchar) + '' MB'' 
						ELSE CAST(CAST(ROUND(f.size/(128*1024.0),1) as float) as varchar) + '' GB'' 
						END as size,
					CASE WHEN FILEPROPERTY(f.name,''spaceused'')/128 < 1024 THEN CAST(FILEPROPERTY(f.name,''spaceused'')/128 as varchar) + '' MB''
						ELSE CAST(CAST(ROUND(FILEPROPERTY(f.name,''spaceused'')/(128*1024.0),1) as float) as varchar) + '' GB'' 
						END space_used,
					CASE WHEN (f.size - FILEPROPERTY(f.name,''spaceused''))/128 < 1024 THEN CAST((f.size - FILEPROPERTY(f.name,''spaceused''))/128 as varchar) + '' MB''
						ELSE CAST(CAST(ROUND((f.size - FILEPROPERTY(f.name,''spaceused''))/(128*1024.0),1) as float) as varchar) + '' GB''
						END free_space,
					ROUND((FILEPROPERTY(f.name,''spaceused''))/CAST(size as float)*100,2) as [pct_used],
					CASE WHEN f.max_size =-1 THEN ''unlimited'' 
						WHEN f.max_size/128 < 1024 THEN CAST(f.max_size/128 as varchar) + '' MB'' 
						ELSE CAST(f.max_size/(128*1024) as varchar) + '' GB''
						END as max_size,
					CASE WHEN f.is_percent_growth=1 THEN CAST(f.growth as varchar) + ''%''
						WHEN f.growth = 0 THEN ''none''
						WHEN f.growth/128 < 1024 THEN CAST(f.growth/128 as varchar) + '' MB'' 
						ELSE CAST(CAST(ROUND(f.growth/(128*1024.0),1) as float) as varchar) + '' GB''
						END growth
					from sys.database_files f
					LEFT JOIN sys.filegroups fg on f.data_space_id = fg.data_space_id
					where f.type_desc <> ''FULLTEXT'''
				exec sp_executesql @SQL	
					
				FETCH NEXT FROM cDBs INTO @DB
			END
			CLOSE cDBs
			DEALLOCATE cDBs

			SELECT * FROM #FileStats order by 1

			DROP TABLE #FileStats";

        /// <summary>
        /// The inner query sums I/O stats by the first two upper-cased characters of each file
        /// path, such as "C:", together with the mount point. The outer query divides stall
        /// milliseconds by operation counts, so 5000 ms over 1000 reads gives a Read Latency of 5.
        /// Every ratio is integer division, and each CASE returns 0 when its divisor would be zero.
        /// Rows are ordered with the lowest overall latency first.
        /// </summary>
        public const string sqlDriveLatency = @"SELECT tab.[Drive], tab.volume_mount_point AS [Volume Mount Point], 
			CASE 
				WHEN num_of_reads = 0 THEN 0 
				ELSE (io_stall_read_ms/num_of_reads) 
			END AS [Read Latency],
			CASE 
				WHEN num_of_writes = 0 THEN 0 
				ELSE (io_stall_write_ms/num_of_writes) 
			END AS [Write Latency],
			CASE 
				WHEN (num_of_reads = 0 AND num_of_writes = 0) THEN 0 
				ELSE (io_stall/(num_of_reads + num_of_writes)) 
			END AS [Overall Latency],
			CASE 
				WHEN num_of_reads = 0 THEN 0 
				ELSE (num_of_bytes_read/num_of_reads) 
			END AS [Avg Bytes/Read],
			CASE 
				WHEN num_of_writes = 0 THEN 0 
				ELSE (num_of_bytes_written/num_of_writes) 
			END AS [Avg Bytes/Write],
			CASE 
				WHEN (num_of_reads = 0 AND num_of_writes = 0) THEN 0 
				ELSE ((num_of_bytes_read + num_of_bytes_written)/(num_of_reads + num_of_writes)) 
			END AS [Avg Bytes/Transfer]
			FROM (SELECT LEFT(UPPER(mf.physical_name), 2) AS Drive, SUM(num_of_reads) AS num_of_reads,
						 SUM(io_stall_read_ms) AS io_stall_read_ms, SUM(num_of_writes) AS num_of_writes,
						 SUM(io_stall_write_ms) AS io_stall_write_ms, SUM(num_of_bytes_read) AS num_of_bytes_read,
						 SUM(num_of_bytes_written) AS num_of_bytes_written, SUM(io_stall) AS io_stall, vs.volume_mount_point 
				  FROM sys.dm_io_virtual_file_stats(NULL, NULL) AS vfs
				  INNER JOIN sys.master_files AS mf WITH (NOLOCK)
				  ON vfs.database_id = mf.database_id AND vfs.file_id = mf.file_id
				  CROSS APPLY sys.dm_os_volume_stats(mf.database_id, mf.[file_id]) AS vs 
				  GROUP BY LEFT(UPPER(mf.physical_name), 2), vs.volume_mount_point) AS tab
			ORDER BY [Overall Latency] OPTION (RECOMPILE);";

        /// <summary>
        /// Links each availability group to its replicas, each replica to its database replica
        /// states, and those to database names. The result has one row per group, replica and
        /// database.
        /// </summary>
        public const string sqlAGStatus = @"SELECT
				ag.name AS [Availability Group],
				ar.replica_server_name AS [Replica Server Name],
				ar.availability_mode_desc AS [Availability Mode],
				ar.failover_mode_desc AS [Failover Mode],
				drs.database_id AS [Database ID],
				db.name AS [Database Name],
				drs.synchronization_state_desc AS [Synchronization State],
				drs.synchronization_health_desc AS [Synchronization Health],
				drs.database_state_desc AS [Database State]
			FROM
				sys.availability_groups ag
			JOIN
				sys.availability_replicas ar
				ON ag.group_id = ar.group_id
			JOIN
				sys.dm_hadr_database_replica_states drs
				ON ar.replica_id = drs.replica_id
			JOIN
				sys.databases db
				ON drs.database_id = db.database_id
			WHERE
				db.name NOT IN ('master', 'tempdb', 'model', 'msdb')  -- Optional: Exclude system databases
			ORDER BY
				ag.name, db.name, ar.replica_server_name";

        public const string sqljobsstatus = @"SET ANSI_WARNINGS OFF
			DECLARE @FromDate char(8)
			DECLARE @NumDays Int
			DECLARE @HTML nvarchar(max)
			SET @NumDays=7
			SET @FromDate = CONVERT(char(8), (select dateadd (day,(-1*@NumDays), getdate())), 112);

			WITH nextRun as (
				SELECT js.job_id, 
					MAX(CONVERT(datetime,CONVERT(CHAR(8), NULLIF(next_run_date,0), 112) 
						+ ' ' 
						+ STUFF(STUFF(RIGHT('000000' 
						+ CONVERT(VARCHAR(8), next_run_time), 6), 5, 0, ':'), 3, 0, ':') )
						) as next_run_time
				FROM msdb..sysjobschedules js
				GROUP BY js.job_id
			),
			lastRun as (
				SELECT jh.job_id,CONVERT(datetime,CONVERT(CHAR(8), run_date, 112) 
					+ ' ' 
					+ STUFF(STUFF(RIGHT('000000' 
					+ CONVERT(VARCHAR(8), run_time), 6), 5, 0, ':'), 3, 0, ':') ) as last_run_time,
					run_status as last_run_status,
					CAST(message as nvarchar(max)) as last_result,
					ROW_NUMBER() OVER(PARTITION BY job_id ORDER BY run_date DESC,run_time DESC) rnum
				FROM msdb..sysjobhistory jh
				WHERE run_status IN(0,1,3) AND step_id = 0 --Succeeded/Failed/Cancelled job outcomes
			)
			,JobStats AS (
				select name,
						MAX(enabled) enabled,
						SUM(CASE WHEN run_status = 1 THEN 1 ELSE 0 END) as SucceededCount,
						SUM(CASE WHEN run_status = 0 THEN 1 ELSE 0 END) as FailedCount,
						SUM(CASE WHEN run_status = 3 THEN 1 ELSE 0 END) as CancelledCount,
						MAX(last_run_time) last_run_time,
						MAX(next_run_time) next_run_time,
						MAX(last_run_status) last_run_status,
						COALESCE(MAX(last_result),'Unknown') last_result
				from msdb..sysjobs j
				LEFT JOIN msdb..sysjobhistory jh ON j.job_id = jh.job_id AND jh.run_date >= @FromDate and jh.step_id = 0
				LEFT JOIN nextrun ON j.job_id = nextrun.job_id
				LEFT JOIN lastRun ON j.job_id = lastRun.job_id AND rnum=1
				GROUP BY name
			)
			SELECT * FROM JobStats
					ORDER BY 1";

        /// <summary>
        /// Lists online databases with ids above 4, which leaves out master, tempdb, model and
        /// msdb. These are the candidates for the per-database queries.
        /// </summary>
        public const string sqlGetUserDatabases = @"SELECT name, database_id, create_date
			FROM sys.databases
			where database_id>4
			and state_desc='ONLINE'
			order by 1";

        /// <summary>
        /// Reads the scoped configuration of the current database only, and labels each row with
        /// that database's name.
        /// </summary>
        public const string sqlDatabaseScopedConfig = @"SELECT DB_NAME() As database_name, configuration_id, name, [value] AS [value_for_primary], value_for_secondary
			FROM sys.database_scoped_configurations WITH (NOLOCK) OPTION (RECOMPILE);";

        /// <summary>
        /// DB_NAME(DB_ID()) is the current database, so this returns its 30 most recent backups of
        /// the type set below, newest first. Sizes are bytes divided by 1048576 for MB. The ratio
        /// is uncompressed over compressed size, so 400 MB to 100 MB gives 4.00.
        /// </summary>
        public const string sqlRecentFullBackups = @"SELECT TOP (30) bs.machine_name, bs.server_name, bs.database_name AS [Database Name], bs.recovery_model,
			CONVERT (BIGINT, bs.backup_size / 1048576 ) AS [Uncompressed Backup Size (MB)],
			CONVERT (BIGINT, bs.compressed_backup_size / 1048576 ) AS [Compressed Backup Size (MB)],
			CONVERT (NUMERIC (20,2), (CONVERT (FLOAT, bs.backup_size) /
			CONVERT (FLOAT, bs.compressed_backup_size))) AS [Compression Ratio], bs.has_backup_checksums, bs.is_copy_only, bs.encryptor_type,
			DATEDIFF (SECOND, bs.backup_start_date, bs.backup_finish_date) AS [Backup Elapsed Time (sec)],
			bs.backup_finish_date AS [Backup Finish Date], bmf.physical_device_name AS [Backup Location], bmf.physical_block_size
			FROM msdb.dbo.backupset AS bs WITH (NOLOCK)
			INNER JOIN msdb.dbo.backupmediafamily AS bmf WITH (NOLOCK)
			ON bs.media_set_id = bmf.media_set_id  
			WHERE bs.database_name = DB_NAME(DB_ID())
			AND bs.[type] = 'D' -- Change to L if you want Log backups
			ORDER BY bs.backup_finish_date DESC OPTION (RECOMPILE);";

        /// <summary>
        /// Keeps procedures in the current database whose cached plan XML contains a MissingIndexes
        /// element. The binary collation makes that text match case-sensitive. Only plans cached
        /// for at least one minute are kept, and that same DATEDIFF is the divisor in Calls/Minute.
        /// The averages divide totals by execution count with integer division, and the 25
        /// most-executed procedures are returned.
        /// </summary>
        public const string sqlCachedSPMissingIndexes = @"SELECT TOP(25) p.name AS [SP Name], qs.execution_count AS [Execution Count],
			ISNULL(qs.execution_count/DATEDIFF(Minute, qs.cached_time, GETDATE()), 0) AS [Calls/Minute],
			qs.total_elapsed_time/qs.execution_count AS [Avg Elapsed Time],
			qs.total_worker_time/qs.execution_count AS [Avg Worker Time],    
			qs.total_logical_reads/qs.execution_count AS [Avg Logical Reads],
			CONVERT(nvarchar(25), qs.last_execution_time, 20) AS [Last Execution Time],
			CONVERT(nvarchar(25), qs.cached_time, 20) AS [Plan Cached Time]
			-- ,qp.query_plan AS [Query Plan] -- Uncomment if you want the Query Plan
			FROM sys.procedures AS p WITH (NOLOCK)
			INNER JOIN sys.dm_exec_procedure_stats AS qs WITH (NOLOCK)
			ON p.[object_id] = qs.[object_id]
			CROSS APPLY sys.dm_exec_query_plan(qs.plan_handle) AS qp
			WHERE qs.database_id = DB_ID()
			AND DATEDIFF(Minute, qs.cached_time, GETDATE()) > 0
			AND CONVERT(nvarchar(max), qp.query_plan) COLLATE Latin1_General_BIN2 LIKE N'%<MissingIndexes>%'
			ORDER BY qs.execution_count DESC OPTION (RECOMPILE);";

        /// <summary>
        /// index_advantage is seeks times average cost times impact as a fraction. With 1000 seeks,
        /// a cost of 2.5 and 80 % impact, that gives 2000.00. index_id below 2 is the heap or
        /// clustered index, which is where the Table Rows count comes from.
        /// </summary>
        public const string sqlMissingIndexes = @"SELECT DISTINCT CONVERT(decimal(18,2), migs.user_seeks * migs.avg_total_user_cost * (migs.avg_user_impact * 0.01)) AS [index_advantage], 
			CONVERT(nvarchar(25), migs.last_user_seek, 20) AS [last_user_seek], 
			mid.[statement] AS [Database.Schema.Table],
			mid.equality_columns, mid.inequality_columns, mid.included_columns, migs.user_seeks, 
			CONVERT(decimal(18,2), migs.avg_total_user_cost) AS [avg_total_user_,cost], migs.avg_user_impact,
			OBJECT_NAME(mid.[object_id]) AS [Table Name], p.rows AS [Table Rows]
			FROM sys.dm_db_missing_index_group_stats AS migs WITH (NOLOCK)
			INNER JOIN sys.dm_db_missing_index_groups AS mig WITH (NOLOCK)
			ON migs.group_handle = mig.index_group_handle
			INNER JOIN sys.dm_db_missing_index_details AS mid WITH (NOLOCK)
			ON mig.index_handle = mid.index_handle
			INNER JOIN sys.partitions AS p WITH (NOLOCK)
			ON p.[object_id] = mid.[object_id]
			WHERE mid.database_id = DB_ID()
			AND p.index_id < 2 
			ORDER BY index_advantage DESC OPTION (RECOMPILE);";

        /// <summary>
        /// Keeps non-clustered, non-unique indexes on user tables that are not keys and whose
        /// writes exceed their reads. With 5000 writes and 200 reads, Difference is 4800. The most
        /// write-heavy relative to use come first.
        /// </summary>
        public const string sqlPossiableBadNCIndexes = @"SELECT SCHEMA_NAME(o.[schema_id]) AS [Schema Name], 
			OBJECT_NAME(s.[object_id]) AS [Table Name],
			i.name AS [Index Name], i.index_id, 
			i.is_disabled, i.is_hypothetical, i.has_filter, i.fill_factor,
			s.user_updates AS [Total Writes], s.user_seeks + s.user_scans + s.user_lookups AS [Total Reads],
			s.user_updates - (s.user_seeks + s.user_scans + s.user_lookups) AS [Difference]
			FROM sys.dm_db_index_usage_stats AS s WITH (NOLOCK)
			INNER JOIN sys.indexes AS i WITH (NOLOCK)
			ON s.[object_id] = i.[object_id]
			AND i.index_id = s.index_id
			INNER JOIN sys.objects AS o WITH (NOLOCK)
			ON i.[object_id] = o.[object_id]
			WHERE OBJECTPROPERTY(s.[object_id],'IsUserTable') = 1
			AND s.database_id = DB_ID()
			AND s.user_updates > (s.user_seeks + s.user_scans + s.user_lookups)
			AND i.index_id > 1 AND i.[type_desc] = N'NONCLUSTERED'
			AND i.is_primary_key = 0 AND i.is_unique_constraint = 0 AND i.is_unique = 0
			ORDER BY [Difference] DESC, [Total Writes] DESC, [Total Reads] ASC OPTION (RECOMPILE);";

        /// <summary>
        /// Lists statistics on user objects that have changed since their last update, with the
        /// most-modified first. modification_counter counts row changes since then.
        /// </summary>
        public const string sqlFrequentlyModifiedIndexesandStatics = @"SELECT o.[name] AS [Object Name], o.[object_id], o.[type_desc], s.[name] AS [Statistics Name], 
			s.stats_id, s.no_recompute, s.auto_created, s.is_incremental, s.is_temporary,
			sp.modification_counter, sp.[rows], sp.rows_sampled, sp.last_updated
			FROM sys.objects AS o WITH (NOLOCK)
			INNER JOIN sys.stats AS s WITH (NOLOCK)
			ON s.object_id = o.object_id
			CROSS APPLY sys.dm_db_stats_properties(s.object_id, s.stats_id) AS sp
			WHERE o.[type_desc] NOT IN (N'SYSTEM_TABLE', N'INTERNAL_TABLE')
			AND sp.modification_counter > 0
			ORDER BY sp.modification_counter DESC, o.name OPTION (RECOMPILE);";

        /// <summary>
        /// LIMITED is the cheapest scan mode of dm_db_index_physical_stats. Only indexes in the
        /// current database with more than 2500 pages are kept, and the most fragmented are listed
        /// first.
        /// </summary>
        public const string sqlIndexFragmentation = @"SELECT DB_NAME(ps.database_id) AS [Database Name], SCHEMA_NAME(o.[schema_id]) AS [Schema Name],
			OBJECT_NAME(ps.object_id) AS [Object Name], i.[name] AS [Index Name], ps.index_id, ps.index_type_desc, 
			CAST(ps.avg_fragmentation_in_percent AS DECIMAL (15,3)) AS [Avg Fragmentation in Pct], 
			ps.fragment_count, ps.page_count, i.fill_factor, i.has_filter, i.filter_definition, i.[allow_page_locks]
			FROM sys.dm_db_index_physical_stats(DB_ID(),NULL, NULL, NULL , N'LIMITED') AS ps
			INNER JOIN sys.indexes AS i WITH (NOLOCK)
			ON ps.[object_id] = i.[object_id] 
			AND ps.index_id = i.index_id
			INNER JOIN sys.objects AS o WITH (NOLOCK)
			ON i.[object_id] = o.[object_id]
			WHERE ps.database_id = DB_ID()
			AND ps.page_count > 2500
			ORDER BY ps.avg_fragmentation_in_percent DESC OPTION (RECOMPILE);";

        /// <summary>
        /// Covers user tables (U) and views (V) with at least one row, with the most recently
        /// updated statistics first. Actual Sample Percent uses integer arithmetic, so 25000 rows
        /// sampled of 100000 gives 25; a statistic last updated while its table was empty gives NULL.
        /// </summary>
        public const string sqlStatisticsLastUpdated = @"SELECT SCHEMA_NAME(o.schema_id) + N'.' + o.[name] AS [Object Name], o.[type_desc] AS [Object Type],
			i.[name] AS [Index Name], STATS_DATE(i.[object_id], i.index_id) AS [Statistics Date], 
			s.auto_created, s.no_recompute, s.user_created, s.is_incremental, s.is_temporary, 
			sp.persisted_sample_percent, 
			(sp.rows_sampled * 100)/NULLIF(sp.rows, 0) AS [Actual Sample Percent], sp.modification_counter,
			st.row_count, st.used_page_count
			FROM sys.objects AS o WITH (NOLOCK)
			INNER JOIN sys.indexes AS i WITH (NOLOCK)
			ON o.[object_id] = i.[object_id]
			INNER JOIN sys.stats AS s WITH (NOLOCK)
			ON i.[object_id] = s.[object_id] 
			AND i.index_id = s.stats_id
			INNER JOIN sys.dm_db_partition_stats AS st WITH (NOLOCK)
			ON o.[object_id] = st.[object_id]
			AND i.[index_id] = st.[index_id]
			CROSS APPLY sys.dm_db_stats_properties(s.object_id, s.stats_id) AS sp
			WHERE o.[type] IN ('U', 'V')
			AND st.row_count > 0
			ORDER BY STATS_DATE(i.[object_id], i.index_id) DESC OPTION (RECOMPILE);";

        /// <summary>
        /// Statement offsets are zero-based byte positions in nvarchar text, which uses two bytes
        /// per character, so both are halved, and one is added for the one-based SUBSTRING. An end
        /// offset of -1 means the end of the batch. A start of 100 and an end of 300 gives
        /// SUBSTRING(text, 51, 101). Avg IO is logical reads plus writes over executions, and the
        /// top 50 are returned.
        /// </summary>
        public const string sqlTopStatementsbyAverageIO = @"SELECT TOP(50) OBJECT_NAME(qt.objectid, dbid) AS [SP Name],
			(qs.total_logical_reads + qs.total_logical_writes) /qs.execution_count AS [Avg IO], qs.execution_count AS [Execution Count],
			SUBSTRING(qt.[text],qs.statement_start_offset/2 + 1, 
				(CASE 
					WHEN qs.statement_end_offset = -1 
				 THEN LEN(CONVERT(nvarchar(max), qt.[text])) * 2 
					ELSE qs.statement_end_offset 
				 END - qs.statement_start_offset)/2 + 1) AS [Query Text]	
			FROM sys.dm_exec_query_stats AS qs WITH (NOLOCK)
			CROSS APPLY sys.dm_exec_sql_text(qs.sql_handle) AS qt
			WHERE qt.[dbid] = DB_ID()
			ORDER BY [Avg IO] DESC OPTION (RECOMPILE);";

        /// <summary>
        /// Each permission's major_id is matched against every securable catalog, and class_desc
        /// decides which join supplies the name. The COLLATE clauses give mixed catalog columns one
        /// collation. Without them, combining these columns in the CASE expressions could fail with
        /// a collation conflict. TsqlQuery rebuilds a runnable statement, such as "USE [Sales];
        /// GRANT SELECT ON OBJECT :: [dbo].[Orders] TO [app]", with the column in brackets after the
        /// object for a permission on one column. GRANT_WITH_GRANT_OPTION becomes GRANT with
        /// WITH GRANT OPTION added at the end. A class that is not listed in the ON clause makes
        /// that CASE NULL, and so makes the whole TsqlQuery NULL. CONNECT permissions and dbo are
        /// excluded.
        /// </summary>
        public const string sqlDatabasePermissions = @"SELECT
      		  DB_NAME() AS DatabaseName,
      		  pr.name AS [UserName],
      		  pr.type_desc AS UserType,
      		  dp.state_desc AS PermissionState,
      		  dp.permission_name AS PermissionName,
      		  CASE
            		WHEN class_desc = 'DATABASE' THEN DB_NAME()
            		WHEN class_desc = 'OBJECT_OR_COLUMN' THEN o.name
            		WHEN class_desc = 'SCHEMA' THEN SCHEMA_NAME(dp.major_id)
            		WHEN class_desc = 'DATABASE_PRINCIPAL' THEN dpname.name
            		WHEN class_desc = 'MESSAGE_TYPE' THEN mt.name
            		WHEN class_desc = 'SERVICE_CONTRACT' THEN sc.name
            		WHEN class_desc = 'SERVICE' THEN s.name
            		WHEN class_desc = 'REMOTE_SERVICE_BINDING' THEN b.name
            		WHEN class_desc = 'ROUTE' THEN r.name
            		WHEN class_desc = 'TYPE' THEN tt.name
            		ELSE N''
      		  END COLLATE SQL_Latin1_General_CP1_CI_AS AS ObjectName,
      		  CASE
            		WHEN class_desc = 'OBJECT_OR_COLUMN' THEN o.type_desc
            		ELSE class_desc COLLATE SQL_Latin1_General_CP1_CI_AS
      		  END AS ObjectType,
      		  N'USE ' + QUOTENAME(DB_NAME()) + N'; ' +
		CASE
      		  WHEN state_desc = N'GRANT_WITH_GRANT_OPTION' THEN N'GRANT '
      		  ELSE state_desc
		END + N' ' + permission_name + N' ON ' +
		CASE
      		  WHEN class_desc = 'OBJECT_OR_COLUMN' THEN 'OBJECT :: ' + QUOTENAME(OBJECT_SCHEMA_NAME(major_id)) + '.' + QUOTENAME(object_name(major_id))
      		  	+ CASE WHEN dp.minor_id > 0 THEN ' (' + QUOTENAME(COL_NAME(major_id, dp.minor_id)) + ')' ELSE '' END
      		  WHEN class_desc = 'SCHEMA' THEN 'SCHEMA :: ' + QUOTENAME(schema_name(major_id))
      		  WHEN class_desc = 'DATABASE' THEN 'DATABASE :: ' + QUOTENAME(DB_NAME())
      		  WHEN class_desc = 'TYPE' THEN 'TYPE :: ' + QUOTENAME(SCHEMA_NAME(tt.schema_id)) + '.' + QUOTENAME(tt.name)
      		  WHEN class_desc = 'DATABASE_PRINCIPAL' THEN 'USER :: ' + QUOTENAME(dpname.name)
      		  WHEN class_desc = 'MESSAGE_TYPE' THEN 'MESSAGE TYPE :: ' + QUOTENAME(mt.name)
      		  WHEN class_desc = 'SERVICE_CONTRACT' THEN 'CONTRACT :: ' + QUOTENAME(sc.name)
      		  WHEN class_desc = 'REMOTE_SERVICE_BINDING' THEN 'REMOTE SERVICE BINDING :: ' + QUOTENAME(b.name)
      		  WHEN class_desc = 'SERVICE' THEN 'SERVICE :: ' + QUOTENAME(s.name)
      		  WHEN class_desc = 'ROUTE' THEN 'ROUTE :: ' + QUOTENAME(r.name)
      		  WHEN class_desc = 'ASSEMBLY' THEN 'ASSEMBLY :: ' + QUOTENAME(a.name)
		END + N' TO ' + QUOTENAME(pr.name) +
		CASE
      		  WHEN state_desc = N'GRANT_WITH_GRANT_OPTION' THEN N' WITH GRANT OPTION'
		ELSE '' END
		COLLATE SQL_Latin1_General_CP1_CI_AS AS TsqlQuery
		FROM sys.database_permissions AS dp
		INNER JOIN sys.database_principals AS pr ON pr.principal_id = dp.grantee_principal_id
      		  AND dp.permission_name <> 'CONNECT'
		LEFT JOIN sys.database_principals AS dpname ON dpname.principal_id = dp.major_id
		LEFT JOIN sys.all_objects AS o ON o.object_id = dp.major_id
		LEFT JOIN sys.schemas AS ss ON ss.schema_id = dp.major_id
		LEFT JOIN sys.table_types AS tt ON tt.user_type_id = dp.major_id
		LEFT JOIN sys.service_message_types AS mt ON mt.message_type_id = dp.major_id
		LEFT JOIN sys.service_contracts AS sc on sc.service_contract_id = dp.major_id
		LEFT JOIN sys.remote_service_bindings AS b ON b.remote_service_binding_id = dp.major_id
		LEFT JOIN sys.services AS s ON s.service_id = dp.major_id
		LEFT JOIN sys.routes AS r ON r.route_id = dp.major_id
		LEFT JOIN sys.assemblies AS a ON a.assembly_id = dp.major_id
		WHERE pr.name <> 'dbo'";
		
		/// <summary>
		/// CURRENT_TIMEZONE returns the time zone the server is set to, as text.
		/// </summary>
		public const string sqlCurrentTimeZone = @"SELECT CURRENT_TIMEZONE();";

		/// <summary>
		/// Uses the same query text as sqlConfiguration.
		/// </summary>
		public const string sqlInstanceConfig = @"SELECT name, value, value_in_use, minimum, maximum, [description], is_dynamic, is_advanced
			FROM sys.configurations WITH (NOLOCK)
			ORDER BY name OPTION (RECOMPILE);";
				
    }
}
