CREATE TABLE IF NOT EXISTS integration (
  integrationid VARCHAR(250) NOT NULL PRIMARY KEY,
  teamid INT NOT NULL,
  name VARCHAR(250) NOT NULL DEFAULT '',
  imichaturl VARCHAR(500) NOT NULL DEFAULT '',
  teamsecret VARCHAR(100) NOT NULL DEFAULT '',
  cemturl VARCHAR(500) NOT NULL DEFAULT '',
  status TINYINT NOT NULL DEFAULT 1,
  datecreate DATETIME NULL,
  dateupdate DATETIME NULL,
  updatedby VARCHAR(100) NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS event_rule (
  eventruleid INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  teamid INT NOT NULL,
  name VARCHAR(100) NOT NULL,
  type INT NOT NULL DEFAULT 0,
  ruletypeid INT NOT NULL DEFAULT 0,
  condtext VARCHAR(500) NOT NULL DEFAULT '',
  reqdate DATETIME NULL,
  lastupdateby VARCHAR(100) NOT NULL DEFAULT '',
  isreadonly TINYINT NOT NULL DEFAULT 0,
  UNIQUE KEY (teamid, name)
);

CREATE TABLE IF NOT EXISTS event_rule_param (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  eventruleid INT NOT NULL,
  paramtype VARCHAR(50) NOT NULL DEFAULT '',
  paramname VARCHAR(100) NOT NULL,
  paramvalue TEXT NULL,
  status TINYINT NOT NULL DEFAULT 1,
  reqdate DATETIME NULL,
  lastupdate VARCHAR(100) NOT NULL DEFAULT '',
  UNIQUE KEY (eventruleid, paramname)
);

CREATE TABLE IF NOT EXISTS forget_customer_request (
  id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  groupid INT NOT NULL,
  customeridentifier VARCHAR(250) NOT NULL,
  customerid VARCHAR(250) NOT NULL DEFAULT '',
  customeridtype INT NOT NULL DEFAULT 1,
  queuestatus INT NOT NULL DEFAULT 0,
  createdby VARCHAR(100) NOT NULL DEFAULT '',
  date_create DATETIME NULL
);

CREATE TABLE IF NOT EXISTS webrtc_agent (
  teamid INT NOT NULL,
  userid INT NOT NULL,
  loginid VARCHAR(250) NOT NULL,
  busy TINYINT NOT NULL DEFAULT 0,
  date_update DATETIME NULL,
  PRIMARY KEY (teamid, userid)
);

CREATE TABLE IF NOT EXISTS gateway_setting (
  channelid INT NOT NULL PRIMARY KEY,
  pushto VARCHAR(50) NOT NULL DEFAULT ''
);

DROP PROCEDURE IF EXISTS SPCHAT_VALIDATEKEY_V4;
DROP PROCEDURE IF EXISTS SPCHAT_API_IU_IINTGDTLS_V4;
DROP PROCEDURE IF EXISTS SPCHAT_API_RULES_ADD_V3;
DROP PROCEDURE IF EXISTS SPCHAT_API_EVENTRULE_ADDPARAM_V2;
DROP PROCEDURE IF EXISTS SPCHAT_API_IU_DELETEINTGDTLS_V3;
DROP PROCEDURE IF EXISTS SPCHAT_API_ADD_FORGETCUSTOMER_V1;
DROP PROCEDURE IF EXISTS SPCHAT_GET_GATEWAYSETTINGS_V1;
DROP PROCEDURE IF EXISTS spChat_WebRTC_AssignAgent;
DROP PROCEDURE IF EXISTS SPCHAT_WEBRTC_RESETAGENT;

DELIMITER //

CREATE PROCEDURE SPCHAT_VALIDATEKEY_V4(
  IN TEAMKEY VARCHAR(255),
  IN TEAMSECRETKEY VARCHAR(255),
  IN DOMAINNAME VARCHAR(500),
  OUT OUTVAL INT)
BEGIN
  DECLARE v_teamid INT DEFAULT NULL;
  DECLARE v_url VARCHAR(500) DEFAULT '';
  DECLARE v_permission TINYINT DEFAULT 0;

  SELECT t.teamid, t.imichaturl, t.has_api_permission INTO v_teamid, v_url, v_permission
  FROM team t
  WHERE t.authkey = TEAMSECRETKEY AND t.status = 1
  LIMIT 1;

  IF v_teamid IS NULL THEN
    SET OUTVAL = 3;
  ELSEIF v_permission = 0 THEN
    SET OUTVAL = 4;
  ELSEIF EXISTS (SELECT 1 FROM integration i WHERE i.imichaturl = DOMAINNAME AND i.teamsecret <> TEAMSECRETKEY AND i.status = 1) THEN
    SET OUTVAL = 6;
  ELSEIF EXISTS (SELECT 1 FROM integration i WHERE i.teamid = v_teamid AND i.imichaturl <> DOMAINNAME AND i.status = 1) THEN
    SET OUTVAL = 5;
  ELSEIF v_url = '' OR v_url <> IFNULL(DOMAINNAME, '') THEN
    SET OUTVAL = 2;
  ELSE
    SET OUTVAL = 1;
  END IF;
END //

CREATE PROCEDURE SPCHAT_API_IU_IINTGDTLS_V4(
  IN AUTHKEY VARCHAR(255),
  IN INTEGRATIONID VARCHAR(250),
  IN NAME VARCHAR(250),
  IN IMICHATURL VARCHAR(500),
  IN TEAMSECRET VARCHAR(255),
  IN CEMTURL VARCHAR(500),
  IN DATECREATE DATETIME,
  IN DATEUPDATE DATETIME,
  IN UPDATEDBY VARCHAR(100),
  OUT RETVAL INT,
  OUT RETVALTEAMID INT)
BEGIN
  DECLARE v_teamid INT DEFAULT NULL;
  DECLARE v_owner INT DEFAULT NULL;

  SET RETVALTEAMID = 0;
  SELECT t.teamid INTO v_teamid FROM team t WHERE t.authkey = AUTHKEY AND t.status = 1 LIMIT 1;
  SELECT i.teamid INTO v_owner FROM integration i WHERE i.integrationid = INTEGRATIONID;

  IF v_teamid IS NULL THEN
    SET RETVAL = 0;
  ELSEIF v_owner IS NOT NULL AND v_owner <> v_teamid THEN
    SET RETVAL = 3;
  ELSEIF v_owner IS NOT NULL THEN
    UPDATE integration i
    SET i.name = NAME, i.imichaturl = IMICHATURL, i.teamsecret = TEAMSECRET, i.cemturl = IFNULL(CEMTURL, ''),
        i.status = 1, i.dateupdate = DATEUPDATE, i.updatedby = UPDATEDBY
    WHERE i.integrationid = INTEGRATIONID;
    SET RETVAL = 2;
    SET RETVALTEAMID = v_teamid;
  ELSE
    INSERT INTO integration (integrationid, teamid, name, imichaturl, teamsecret, cemturl, status, datecreate, dateupdate, updatedby)
    VALUES (INTEGRATIONID, v_teamid, NAME, IMICHATURL, TEAMSECRET, IFNULL(CEMTURL, ''), 1, DATECREATE, DATEUPDATE, UPDATEDBY);
    SET RETVAL = 1;
    SET RETVALTEAMID = v_teamid;
  END IF;
END //

CREATE PROCEDURE SPCHAT_API_RULES_ADD_V3(
  IN TEAMID INT,
  IN NAME VARCHAR(100),
  IN TYPE INT,
  IN RULETYPEID INT,
  IN CONDTEXT VARCHAR(500),
  IN REQDATE DATETIME,
  IN LASTUPDATEBY VARCHAR(100),
  IN ISREADONLY TINYINT,
  OUT RETVAL INT,
  OUT EVENTRULEID INT)
BEGIN
  DECLARE v_id INT DEFAULT NULL;

  SELECT r.eventruleid INTO v_id FROM event_rule r WHERE r.teamid = TEAMID AND r.name = NAME;
  IF v_id IS NULL THEN
    INSERT INTO event_rule (teamid, name, type, ruletypeid, condtext, reqdate, lastupdateby, isreadonly)
    VALUES (TEAMID, NAME, TYPE, RULETYPEID, IFNULL(CONDTEXT, ''), REQDATE, LASTUPDATEBY, IFNULL(ISREADONLY, 0));
    SET v_id = LAST_INSERT_ID();
  ELSE
    UPDATE event_rule r
    SET r.type = TYPE, r.ruletypeid = RULETYPEID, r.condtext = IFNULL(CONDTEXT, ''), r.reqdate = REQDATE,
        r.lastupdateby = LASTUPDATEBY, r.isreadonly = IFNULL(ISREADONLY, 0)
    WHERE r.eventruleid = v_id;
  END IF;
  SET EVENTRULEID = v_id;
  SET RETVAL = 0;
END //

CREATE PROCEDURE SPCHAT_API_EVENTRULE_ADDPARAM_V2(
  IN EVENTRULEID INT,
  IN PARAMTYPE VARCHAR(50),
  IN PARAMNAME VARCHAR(100),
  IN PARAMVALUE TEXT,
  IN STATUS TINYINT,
  IN REQDATE DATETIME,
  IN LASTUPDATE VARCHAR(100),
  OUT RETVAL INT)
BEGIN
  IF EXISTS (SELECT 1 FROM event_rule_param p WHERE p.eventruleid = EVENTRULEID AND p.paramname = PARAMNAME) THEN
    UPDATE event_rule_param p
    SET p.paramtype = PARAMTYPE, p.paramvalue = PARAMVALUE, p.status = IFNULL(STATUS, 1), p.reqdate = REQDATE, p.lastupdate = LASTUPDATE
    WHERE p.eventruleid = EVENTRULEID AND p.paramname = PARAMNAME;
  ELSE
    INSERT INTO event_rule_param (eventruleid, paramtype, paramname, paramvalue, status, reqdate, lastupdate)
    VALUES (EVENTRULEID, PARAMTYPE, PARAMNAME, PARAMVALUE, IFNULL(STATUS, 1), REQDATE, LASTUPDATE);
  END IF;
  SET RETVAL = 0;
END //

CREATE PROCEDURE SPCHAT_API_IU_DELETEINTGDTLS_V3(
  IN INTEGRATIONID VARCHAR(250),
  IN UPDATEDATE DATETIME,
  OUT RETVAL INT)
BEGIN
  DECLARE v_teamid INT DEFAULT NULL;

  SELECT i.teamid INTO v_teamid FROM integration i WHERE i.integrationid = INTEGRATIONID;

  IF v_teamid IS NULL THEN
    SET RETVAL = 2;
  ELSE
    DELETE i FROM integration i WHERE i.integrationid = INTEGRATIONID;
    IF NOT EXISTS (SELECT 1 FROM integration i WHERE i.teamid = v_teamid) THEN
      DELETE p FROM event_rule_param p JOIN event_rule r ON r.eventruleid = p.eventruleid
      WHERE r.teamid = v_teamid AND r.name LIKE 'CE%';
      DELETE r FROM event_rule r WHERE r.teamid = v_teamid AND r.name LIKE 'CE%';
    END IF;
    SET RETVAL = 1;
  END IF;
END //

CREATE PROCEDURE SPCHAT_API_ADD_FORGETCUSTOMER_V1(
  IN GROUPID INT,
  IN CUSTOMERIDENTIFIER VARCHAR(250),
  IN CUSTOMERID VARCHAR(250),
  IN CUSTOMERIDTYPE INT,
  IN QUEUESTATUS INT,
  IN CREATEDBY VARCHAR(100),
  OUT RETVAL INT)
BEGIN
  DECLARE v_status INT DEFAULT NULL;

  SELECT f.queuestatus INTO v_status
  FROM forget_customer_request f
  WHERE f.groupid = GROUPID AND f.customeridentifier = CUSTOMERIDENTIFIER
  ORDER BY f.id DESC
  LIMIT 1;

  IF NOT EXISTS (SELECT 1 FROM customer c WHERE c.groupid = GROUPID AND c.mobileno = CUSTOMERIDENTIFIER) THEN
    SET RETVAL = 101;
  ELSEIF IFNULL(CUSTOMERID, '') <> '' AND NOT EXISTS (
      SELECT 1 FROM customer c WHERE c.groupid = GROUPID AND c.mobileno = CUSTOMERIDENTIFIER AND c.customerid = CUSTOMERID) THEN
    SET RETVAL = 102;
  ELSEIF v_status IS NOT NULL THEN
    SET RETVAL = IF(v_status = 0, 103, 104);
  ELSE
    INSERT INTO forget_customer_request (groupid, customeridentifier, customerid, customeridtype, queuestatus, createdby, date_create)
    VALUES (GROUPID, CUSTOMERIDENTIFIER, IFNULL(CUSTOMERID, ''), CUSTOMERIDTYPE, QUEUESTATUS, CREATEDBY, NOW());
    SET RETVAL = 100;
  END IF;
END //

CREATE PROCEDURE SPCHAT_GET_GATEWAYSETTINGS_V1()
BEGIN
  SELECT g.channelid, g.pushto FROM gateway_setting g;
END //

CREATE PROCEDURE spChat_WebRTC_AssignAgent(
  IN TeamId INT,
  OUT UserId INT,
  OUT LoginId VARCHAR(250))
BEGIN
  DECLARE v_userid INT DEFAULT NULL;
  DECLARE v_loginid VARCHAR(250) DEFAULT '';

  START TRANSACTION;
  SELECT a.userid, a.loginid INTO v_userid, v_loginid
  FROM webrtc_agent a
  WHERE a.teamid = TeamId AND a.busy = 0
  ORDER BY a.date_update, a.userid
  LIMIT 1
  FOR UPDATE;

  IF v_userid IS NOT NULL THEN
    UPDATE webrtc_agent a SET a.busy = 1, a.date_update = NOW() WHERE a.teamid = TeamId AND a.userid = v_userid;
  END IF;
  COMMIT;

  SET UserId = IFNULL(v_userid, 0);
  SET LoginId = IFNULL(v_loginid, '');
END //

CREATE PROCEDURE SPCHAT_WEBRTC_RESETAGENT(
  IN TeamId INT,
  IN LoginId VARCHAR(250))
BEGIN
  UPDATE webrtc_agent a SET a.busy = 0, a.date_update = NOW() WHERE a.teamid = TeamId AND a.loginid = LoginId;
END //

DELIMITER ;
