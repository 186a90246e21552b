CREATE TABLE IF NOT EXISTS webchat_app (
  teamappid VARCHAR(100) NOT NULL PRIMARY KEY,
  appid VARCHAR(250) NOT NULL,
  teamid INT NOT NULL,
  clientkey VARCHAR(100) NOT NULL DEFAULT '',
  domains VARCHAR(2000) NOT NULL DEFAULT '',
  title VARCHAR(250) NOT NULL DEFAULT '',
  themecolor VARCHAR(20) NOT NULL DEFAULT '',
  position VARCHAR(20) NOT NULL DEFAULT 'right',
  welcomemsg VARCHAR(1000) NOT NULL DEFAULT '',
  offlinemsg VARCHAR(1000) NOT NULL DEFAULT '',
  status TINYINT NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS webchat_app_hours (
  teamappid VARCHAR(100) NOT NULL,
  day INT NOT NULL,
  starttime TIME NOT NULL,
  endtime TIME NOT NULL,
  PRIMARY KEY (teamappid, day)
);

CREATE TABLE IF NOT EXISTS webchat_app_meta (
  teamappid VARCHAR(100) NOT NULL,
  metaname VARCHAR(100) NOT NULL,
  metavalue VARCHAR(2000) NOT NULL DEFAULT '',
  PRIMARY KEY (teamappid, metaname)
);

DROP PROCEDURE IF EXISTS SPCHAT_API_WEBCHAT_TEAMLIST_V1;
DROP PROCEDURE IF EXISTS SPCHAT_API_GET_WEBCHAT_INFO_V2;
DROP PROCEDURE IF EXISTS SPCHAT_API_GETWEBCHAT_TIMEZONE_V1;
DROP PROCEDURE IF EXISTS SPCHAT_API_GET_WEBCHAT_STYLES_V7;
DROP PROCEDURE IF EXISTS SPCHAT_API_GET_ASSETMEDIAN_V1;
DROP PROCEDURE IF EXISTS SPCHAT_API_GET_WCINFO_V3;
DROP PROCEDURE IF EXISTS SPCHAT_CHATTRANSCRIPT_V2;
DROP PROCEDURE IF EXISTS SPCHAT_GET_WC_PREVIOUSHIST_V2;
DROP PROCEDURE IF EXISTS SPCHAT_GET_WC_GETCHATTHREAD_V1;
DROP PROCEDURE IF EXISTS SPCHAT_API_GET_LIVECHAT_SETTINGS_V1;
DROP PROCEDURE IF EXISTS SPCHAT_API_UPDATE_SURVEYDATA_V1;

DELIMITER //

CREATE PROCEDURE SPCHAT_API_WEBCHAT_TEAMLIST_V1()
BEGIN
  SELECT w.teamappid AS appid, w.domains AS domains
  FROM webchat_app w
  JOIN team t ON t.teamid = w.teamid
  WHERE w.status = 1 AND t.status = 1;
END //

CREATE PROCEDURE SPCHAT_API_GET_WEBCHAT_INFO_V2(
  IN APPID VARCHAR(100))
BEGIN
  SELECT t.teamid, t.teamname, w.appid, w.clientkey, IFNULL(g.name, '') AS oraganization
  FROM webchat_app w
  JOIN team t ON t.teamid = w.teamid
  LEFT JOIN usergroup g ON g.groupid = t.groupid
  WHERE w.teamappid = APPID AND w.status = 1 AND t.status = 1;
END //

CREATE PROCEDURE SPCHAT_API_GETWEBCHAT_TIMEZONE_V1(
  IN APPID VARCHAR(100),
  INOUT RETVAL VARCHAR(200))
BEGIN
  SET RETVAL = IFNULL((SELECT IF(t.timezone = '', IFNULL(g.timezone, ''), t.timezone)
                       FROM webchat_app w
                       JOIN team t ON t.teamid = w.teamid
                       LEFT JOIN usergroup g ON g.groupid = t.groupid
                       WHERE w.teamappid = APPID
                       LIMIT 1), '');
END //

CREATE PROCEDURE SPCHAT_API_GET_WEBCHAT_STYLES_V7(
  IN APPID VARCHAR(100),
  IN DAY INT,
  IN USERTIME DATETIME)
BEGIN
  SELECT w.appid, w.title, w.themecolor, w.position, w.welcomemsg, w.offlinemsg,
    IF(NOT EXISTS (SELECT 1 FROM webchat_app_hours h WHERE h.teamappid = w.teamappid)
       OR EXISTS (SELECT 1 FROM webchat_app_hours h WHERE h.teamappid = w.teamappid AND h.day = DAY
                  AND TIME(USERTIME) BETWEEN h.starttime AND h.endtime), 1, 0) AS isonline
  FROM webchat_app w
  WHERE w.teamappid = APPID AND w.status = 1;

  SELECT m.metaname, m.metavalue
  FROM webchat_app_meta m
  WHERE m.teamappid = APPID;
END //

CREATE PROCEDURE SPCHAT_API_GET_ASSETMEDIAN_V1(
  IN SERVICEKEY VARCHAR(250))
BEGIN
  SELECT a.mediantime
  FROM asset a
  WHERE a.servicekey = SERVICEKEY AND a.channelid = 3 AND a.status = 1
  LIMIT 1;
END //

CREATE PROCEDURE SPCHAT_API_GET_WCINFO_V3(
  IN TEAMAPPID VARCHAR(100),
  IN APPID VARCHAR(250),
  IN BROWSERFINGERPRINT VARCHAR(2000),
  IN EMAIL VARCHAR(250),
  IN THREADID VARCHAR(2000))
BEGIN
  SELECT t.groupid, c.teamid AS chatgrpid, c.chatid, c.userid
  FROM webchat_app w
  JOIN team t ON t.teamid = w.teamid
  JOIN chat c ON c.teamid = w.teamid AND c.channelid = 3 AND c.socialid = w.appid
  WHERE w.teamappid = TEAMAPPID
    AND (IFNULL(APPID, '') = '' OR w.appid = APPID)
    AND ((IFNULL(BROWSERFINGERPRINT, '') <> '' AND c.aliasfilter = BROWSERFINGERPRINT)
      OR (IFNULL(EMAIL, '') <> '' AND c.mobileno = EMAIL))
    AND (IFNULL(THREADID, '') = '' OR c.filter = THREADID)
    AND c.status IN (1, 3)
  ORDER BY c.chatid DESC
  LIMIT 1;
END //

CREATE PROCEDURE SPCHAT_CHATTRANSCRIPT_V2(
  IN TEAMAPPID VARCHAR(100),
  IN EMAILID VARCHAR(250),
  IN EMAIL TEXT,
  IN THREADID VARCHAR(2000),
  IN ALIASFILTER TEXT,
  IN REQDATE DATETIME,
  IN MSG TEXT,
  OUT OUTVAL INT)
BEGIN
  DECLARE v_chatid BIGINT DEFAULT NULL;

  SELECT c.chatid INTO v_chatid
  FROM webchat_app w
  JOIN chat c ON c.teamid = w.teamid AND c.channelid = 3 AND c.socialid = w.appid
  WHERE w.teamappid = TEAMAPPID
    AND ((IFNULL(ALIASFILTER, '') <> '' AND c.aliasfilter = ALIASFILTER)
      OR (IFNULL(EMAILID, '') <> '' AND c.mobileno = EMAILID))
    AND (IFNULL(THREADID, '') = '' OR c.filter = THREADID)
    AND c.status IN (1, 3)
  ORDER BY c.chatid DESC
  LIMIT 1;

  IF v_chatid IS NULL THEN
    SET OUTVAL = 0;
  ELSE
    UPDATE chat c SET c.transcript_email = IFNULL(EMAIL, ''), c.date_update = REQDATE WHERE c.chatid = v_chatid;
    INSERT INTO chat_history (chatid, convid, teamid, chattype, msg, datetrans, date_create)
    SELECT c.chatid, c.convid, c.teamid, 'LOG', MSG, REQDATE, REQDATE FROM chat c WHERE c.chatid = v_chatid;
    SELECT c.groupid, c.teamid, c.chatid, LAST_INSERT_ID() AS historyid FROM chat c WHERE c.chatid = v_chatid;
    SET OUTVAL = 1;
  END IF;
END //

CREATE PROCEDURE SPCHAT_GET_WC_PREVIOUSHIST_V2(
  IN TEAMAPPID VARCHAR(100),
  IN APPID VARCHAR(250),
  IN EMAIL VARCHAR(250),
  IN ALIASFILTER VARCHAR(2000),
  IN THREADID VARCHAR(2000),
  IN EMPTYNVAR2000 VARCHAR(2000))
BEGIN
  DECLARE v_timezone VARCHAR(200) DEFAULT '';
  SELECT h.historyid, c.convid, c.filter AS threadid, h.chattype, h.msg, h.agentid, h.date_create AS DATE_CREATE
  FROM webchat_app w
  JOIN chat c ON c.teamid = w.teamid AND c.channelid = 3 AND c.socialid = w.appid
  JOIN chat_history h ON h.chatid = c.chatid
  WHERE w.teamappid = TEAMAPPID
    AND (IFNULL(APPID, '') = '' OR w.appid = APPID)
    AND ((IFNULL(ALIASFILTER, '') <> '' AND c.aliasfilter = ALIASFILTER)
      OR (IFNULL(EMAIL, '') <> '' AND c.mobileno = EMAIL))
    AND (IFNULL(THREADID, '') = '' OR c.filter = THREADID)
  ORDER BY h.historyid;

  CALL SPCHAT_API_GETWEBCHAT_TIMEZONE_V1(TEAMAPPID, v_timezone);
  SELECT 'TIMEZONE' AS metaname, v_timezone AS metavalue;
END //

CREATE PROCEDURE SPCHAT_GET_WC_GETCHATTHREAD_V1(
  IN TEAMAPPID VARCHAR(100),
  IN APPID VARCHAR(250),
  IN EMAIL VARCHAR(250),
  IN ALIASFILTER VARCHAR(2000),
  IN THREADID VARCHAR(2000))
BEGIN
  SELECT c.filter AS threadid, c.threadname, c.convid AS chatid, c.status, c.date_create, c.date_update
  FROM webchat_app w
  JOIN chat c ON c.teamid = w.teamid AND c.channelid = 3 AND c.socialid = w.appid
  WHERE w.teamappid = TEAMAPPID
    AND (IFNULL(APPID, '') = '' OR w.appid = APPID)
    AND ((IFNULL(ALIASFILTER, '') <> '' AND c.aliasfilter = ALIASFILTER)
      OR (IFNULL(EMAIL, '') <> '' AND c.mobileno = EMAIL))
  ORDER BY c.chatid DESC;
END //

CREATE PROCEDURE SPCHAT_API_GET_LIVECHAT_SETTINGS_V1(
  IN SERVICEKEY VARCHAR(250),
  IN HOST VARCHAR(250),
  OUT RESPONSECODE INT)
BEGIN
  DECLARE v_domains VARCHAR(2000) DEFAULT NULL;
  DECLARE v_domain VARCHAR(250);
  DECLARE v_allowed INT DEFAULT 0;
  DECLARE v_host VARCHAR(250) DEFAULT LOWER(TRIM(IFNULL(HOST, '')));

  SELECT LOWER(w.domains) INTO v_domains
  FROM asset a
  JOIN webchat_app w ON w.teamappid = a.servicekey AND w.status = 1
  WHERE a.servicekey = SERVICEKEY AND a.channelid = 3 AND a.status = 1
  LIMIT 1;

  IF v_domains IS NULL THEN
    SET RESPONSECODE = 101;
  ELSE
    WHILE v_allowed = 0 AND v_domains <> '' DO
      SET v_domain = TRIM(SUBSTRING_INDEX(v_domains, ',', 1));
      SET v_domains = IF(LOCATE(',', v_domains) > 0, SUBSTRING(v_domains, LOCATE(',', v_domains) + 1), '');
      IF v_domain LIKE '*.%' THEN
        SET v_domain = SUBSTRING(v_domain, 3);
      END IF;
      IF v_domain <> '' AND (v_host = v_domain OR v_host LIKE CONCAT('%.', v_domain)) THEN
        SET v_allowed = 1;
      END IF;
    END WHILE;
    SET RESPONSECODE = IF(v_allowed = 1, 100, 102);
  END IF;

  SELECT w.teamappid, w.appid, w.clientkey, w.title, w.themecolor, w.position, w.welcomemsg, w.offlinemsg
  FROM webchat_app w
  WHERE w.teamappid = SERVICEKEY AND RESPONSECODE = 100;
END //

CREATE PROCEDURE SPCHAT_API_UPDATE_SURVEYDATA_V1(
  IN BROWSERTHUMBPRINT VARCHAR(2000),
  IN THREADID VARCHAR(2000),
  IN SOCIALID VARCHAR(250),
  IN FIELDS TEXT,
  IN REQDATE DATETIME,
  OUT OUTVAL INT)
BEGIN
  DECLARE v_chatid BIGINT DEFAULT NULL;
  DECLARE v_teamid INT DEFAULT NULL;

  SELECT c.chatid, c.teamid INTO v_chatid, v_teamid
  FROM chat c
  WHERE c.channelid = 3 AND c.socialid = SOCIALID AND c.aliasfilter = BROWSERTHUMBPRINT AND c.filter = THREADID
  ORDER BY c.chatid DESC
  LIMIT 1;

  IF v_chatid IS NULL THEN
    SET OUTVAL = 101;
  ELSE
    INSERT INTO chat_customdata (chatid, teamid, parmkey, parmvalue, req_date)
    SELECT v_chatid, v_teamid, f.fieldname, f.fieldvalue, REQDATE
    FROM JSON_TABLE(IFNULL(FIELDS, '[]'), '$[*]' COLUMNS (fieldname VARCHAR(250) PATH '$.Name', fieldvalue TEXT PATH '$.Value')) f
    WHERE IFNULL(f.fieldname, '') <> ''
    ON DUPLICATE KEY UPDATE chat_customdata.parmvalue = VALUES(parmvalue), chat_customdata.req_date = VALUES(req_date);
    SET OUTVAL = 100;
  END IF;
END //

DELIMITER ;
